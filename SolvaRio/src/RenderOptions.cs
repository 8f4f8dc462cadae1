/*
 * Patches game rendering through Harmony so settings can hide vegetation and the Dyson swarm.
 * Install applies the patches, and they read GraphicsSettings on each call.
 */
using System.Collections.Generic; using System.Reflection.Emit; using HarmonyLib; namespace SolvaRio{
static class RenderOptions{internal static void Install(Harmony h){h.Patch(AccessTools.Method(typeof(GPUInstancingManager),"Render"),transpiler:new HarmonyMethod(typeof(RenderOptions),"Vegetation"));foreach(string name in new[]{"DrawModel","DrawPost"})h.Patch(AccessTools.Method(typeof(DysonSwarm),name),new HarmonyMethod(typeof(RenderOptions),"Swarm"));}
internal static bool VisibleVegetation(bool native)=>native&&!GraphicsSettings.HideVegetation;
/// <summary>
/// As a Harmony prefix, returning false skips DrawModel or DrawPost, only for the Universe render
/// place and only while HideSwarm is set.
/// </summary>
internal static bool Swarm(ERenderPlace __0)=>__0!=ERenderPlace.Universe||!GraphicsSettings.HideSwarm;
/// <summary>
/// After the renderVegetable load, inserts a call that ANDs the flag with the setting. Throws
/// unless exactly one load is found.
/// </summary>
internal static IEnumerable<CodeInstruction> Vegetation(IEnumerable<CodeInstruction> source){int count=0;foreach(CodeInstruction c in source){yield return c;if(c.opcode==OpCodes.Ldfld&&Equals(c.operand,AccessTools.Field(typeof(GPUInstancingManager),"renderVegetable"))){count++;yield return new CodeInstruction(OpCodes.Call,AccessTools.Method(typeof(RenderOptions),"VisibleVegetation"));}}if(count!=1)throw new System.InvalidOperationException("Utilities vegetation render layout changed: "+count);}}
}
