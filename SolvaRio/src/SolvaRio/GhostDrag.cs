/*
 * Extends BuildTool_Click.MatchInserter with a Harmony transpiler so that a negative object id
 * that GhostSorters knows, and that has a belt port, can be matched like a belt. MatchPending
 * splices a call to PendingBelt into the one branch that tests local 16 against zero. PendingBelt
 * gets the tool's private factory, belt slot poses and object pose by reflection. Resolve then
 * writes the result into MatchInserter's locals through ref parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
namespace SolvaRio{internal static class GhostDrag{private static readonly FieldInfo Factory=AccessTools.Field(typeof(BuildTool),"factory");private static readonly FieldInfo BeltSlots=AccessTools.Field(typeof(BuildTool_Click),"belt_slots");private static readonly MethodInfo ObjectPose=AccessTools.Method(typeof(BuildTool),"GetObjectPose");internal static void Install(Harmony h){h.Patch(AccessTools.Method(typeof(BuildTool_Click),"MatchInserter"),transpiler:new HarmonyMethod(typeof(GhostDrag),"MatchPending"){priority=0});}
 /// <summary>
 /// Returns false and leaves every ref untouched unless the id is negative and known, has a belt
 /// port, and port indexes slots. Otherwise the slot's local pose is turned into world space by the
 /// belt pose.
 /// </summary>
 internal static bool Resolve(PlanetFactory factory,int id,int port,Pose beltPose,Pose[] slots,ref Vector3 position,ref Quaternion rotation,ref int objectId,ref int targetSlot,ref int offset,ref bool found){if(!(GhostSorters.Enabled&&id<0&&GhostSorters.Exists(factory,id)&&slots!=null&&port>=0&&port<slots.Length)||!GhostSorters.HasBeltPort(factory,id))return false;position=beltPose.position+beltPose.rotation*slots[port].position;rotation=beltPose.rotation*slots[port].rotation;objectId=id;targetSlot=-1;offset=0;found=true;return true;}
 private static void PendingBelt(BuildTool_Click tool,int id,int port,ref Vector3 position,ref Quaternion rotation,ref int objectId,ref int targetSlot,ref int offset,ref bool found){if(!(UtilitiesPlugin.Ready&&GhostSorters.Enabled)||id>=0)return;var factory=(PlanetFactory)Factory.GetValue(tool);if(!GhostSorters.Exists(factory,id))return;Resolve(factory,id,port,(Pose)ObjectPose.Invoke(tool,new object[]{id}),(Pose[])BeltSlots.GetValue(tool),ref position,ref rotation,ref objectId,ref targetSlot,ref offset,ref found);}
 private static bool Local(CodeInstruction c,int index){if(c.opcode!=OpCodes.Ldloc&&c.opcode!=OpCodes.Ldloc_S)return false;var l=c.operand as LocalBuilder;return l!=null?l.LocalIndex==index:c.operand is byte b&&b==index||c.operand is int n&&n==index;}
 internal static bool SameTarget(IList<CodeInstruction> code,object a,object b){if(Equals(a,b))return true;if(a is Label left&&b is Label right)return code.Any(c=>c.labels.Contains(left)&&c.labels.Contains(right));return false;}
 internal static IEnumerable<CodeInstruction> MatchPending(IEnumerable<CodeInstruction> instructions){var code=instructions.ToList();int matches=0;
 // Needs the sequence ldloc 16, zero, bge L, br L. Because bge jumps on a non-negative id, the
 // call inserted on the fall-through path runs only for negative ids.
 for(int i=0;i+3<code.Count;i++){if(!Local(code[i],16)||!code[i+1].LoadsConstant(0L)||(code[i+2].opcode!=OpCodes.Bge&&code[i+2].opcode!=OpCodes.Bge_S)||(code[i+3].opcode!=OpCodes.Br&&code[i+3].opcode!=OpCodes.Br_S)||!SameTarget(code,code[i+2].operand,code[i+3].operand))continue;
  // Arguments follow PendingBelt's parameter order. Locals 8, 9, 10, 12, 13 and 14 are passed by
  // address as its ref outputs.
  var list=new List<CodeInstruction>{new CodeInstruction(OpCodes.Ldarg_0),new CodeInstruction(OpCodes.Ldloc_S,code[i].operand),new CodeInstruction(OpCodes.Ldloc_S,(byte)18)};
  foreach(int index in new[]{8,9,10,12,13,14})list.Add(new CodeInstruction(OpCodes.Ldloca_S,(byte)index));
  list.Add(new CodeInstruction(OpCodes.Call,typeof(GhostDrag).GetMethod("PendingBelt",BindingFlags.NonPublic|BindingFlags.Static)));
  code.InsertRange(i+3,list);i+=list.Count+3;matches++;
 }
 // Throws rather than patching zero sites or several.
 if(matches!=1)throw new InvalidOperationException("Utilities Shift-drag: expected one pending belt branch, found "+matches);
 return code;
 }
}}
