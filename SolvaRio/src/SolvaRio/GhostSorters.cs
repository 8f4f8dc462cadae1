/*
 * Lets sorters be placed between pending constructions (ghosts) and belts or buildings, where the
 * native inserter tool only connects to built objects. The Preview prefix takes over
 * DeterminePreviews whenever a ghost is involved: a first click picks the start object, and each
 * later frame pairs that object's free ports with the hovered object's free ports and emits one
 * sorter preview. Prebuilds are keyed by negated ids, so every helper here treats negative ids as
 * prebuild indices. The ColliderIds transpiler makes CheckBuildConditions report prebuild
 * colliders under that signed id, so collisions with the ghost endpoints are matched like entity
 * endpoints.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SolvaRio;

internal static class GhostSorters {
    private static ConfigEntry<bool> enabled;
    /// <summary>
    /// Reflected handles to non-public members of the build tools; Preview reads and writes the
    /// inserter tool's selection state through them on every frame it takes over.
    /// </summary>
    private static readonly FieldInfo Factory = AccessTools.Field(typeof(BuildTool), "factory");
    private static readonly FieldInfo Start = AccessTools.Field(typeof(BuildTool_Inserter), "startObjectId");
    private static readonly FieldInfo Cast = AccessTools.Field(typeof(BuildTool_Inserter), "castObjectId");
    private static readonly FieldInfo StartPos = AccessTools.Field(typeof(BuildTool_Inserter), "startObjectPos");
    private static readonly FieldInfo Cursor = AccessTools.Field(typeof(BuildTool_Inserter), "cursorTarget");
    private static readonly FieldInfo Valid = AccessTools.Field(typeof(BuildTool_Inserter), "cursorValid");
    private static readonly FieldInfo Wait = AccessTools.Field(typeof(BuildTool_Inserter), "waitForConfirm");
    private static readonly FieldInfo Hand = AccessTools.Field(typeof(BuildTool_Inserter), "handItem");
    private static readonly FieldInfo Desc = AccessTools.Field(typeof(BuildTool_Inserter), "handPrefabDesc");
    private static readonly MethodInfo PoseMethod = AccessTools.Method(typeof(BuildTool), "GetObjectPose");
    private static readonly MethodInfo SlotsMethod = AccessTools.Method(typeof(BuildTool), "GetLocalSlots");
    private static readonly MethodInfo DescMethod = AccessTools.Method(typeof(BuildTool), "GetPrefabDesc");
    private static readonly MethodInfo Controller = AccessTools.PropertyGetter(typeof(BuildTool), "controller");
    private static readonly MethodInfo Previews = AccessTools.PropertyGetter(typeof(BuildTool), "buildPreviews");
    private static readonly MethodInfo ActionBuild = AccessTools.PropertyGetter(typeof(BuildTool), "actionBuild");

    internal static void Install(Harmony h, ConfigFile config) {
        enabled = config.Bind("Construction", "GhostSorterConnections", true,
            "Allow sorter endpoints on pending buildings and belts. Native inventory, reach and collision checks remain active.");
        // The prefix can return false to skip the native preview pass entirely, so it replaces
        // rather than adjusts native previews for ghost endpoints.
        h.Patch(AccessTools.Method(typeof(BuildTool_Inserter), "DeterminePreviews"),
            prefix: new HarmonyMethod(typeof(GhostSorters), nameof(Preview)) { priority = 800 });
        h.Patch(AccessTools.Method(typeof(BuildTool_Inserter), "CheckBuildConditions"),
            transpiler: new HarmonyMethod(typeof(GhostSorters), nameof(ColliderIds)) { priority = 0 });
    }
    /// <summary>
    /// Reads as enabled when Install has not bound the setting yet.
    /// </summary>
    internal static bool Enabled => enabled == null || enabled.Value;

    internal static bool Exists(PlanetFactory f, int id) {
        // int.MinValue has no positive counterpart, so negating it below would overflow; it and
        // zero never name an object.
        if (f == null || id == 0 || id == int.MinValue) return false;
        if (id > 0) return f.entityPool != null && id < f.entityPool.Length && f.entityPool[id].id == id;
        // A negative id indexes the prebuild pool by its magnitude: -7 is valid only if
        // prebuildPool[7] has id 7 and is not destroyed.
        int x = -id;
        return f.prebuildPool != null && x < f.prebuildPool.Length && f.prebuildPool[x].id == x && !f.prebuildPool[x].isDestroyed;
    }

    /// <summary>
    /// One candidate sorter endpoint: the connection slot (-1 for a belt), whether it is a belt,
    /// and its pose in planet space.
    /// </summary>
    private struct Port { internal int Slot; internal bool Belt; internal Pose Pose; }
    /// <summary>
    /// Returns the free endpoints on an object: one lifted point for a belt with an open side slot,
    /// or every unconnected local slot of a building. Inserters and missing objects yield an empty
    /// list.
    /// </summary>
    private static List<Port> Ports(BuildTool_Inserter tool, PlanetFactory f, int id) {
        List<Port> result = new();
        if (!Exists(f, id)) return result;
        var desc = DescMethod.Invoke(tool, new object[] { id }) as PrefabDesc;
        if (desc == null || desc.isInserter) return result;
        Pose pose = (Pose)PoseMethod.Invoke(tool, new object[] { id });
        if (desc.isBelt) {
            if (!HasBeltPort(f, id)) return result;
            // The belt point is raised 0.15 outward along its position vector, away from the
            // planet centre.
            result.Add(new Port { Slot = -1, Belt = true, Pose = new Pose(pose.position + pose.position.normalized * 0.15f, pose.rotation) });
            return result;
        }
        Pose[] slots = SlotsMethod.Invoke(tool, new object[] { id }) as Pose[];
        if (slots == null) return result;
        // Only the first 16 slots are read; a slot is free when ReadObjectConn reports no other
        // object. Each local slot pose is composed with the object pose to get planet coordinates.
        for (int i = 0; i < Mathf.Min(16, slots.Length); i++) {
            f.ReadObjectConn(id, i, out bool _, out int otherId, out int _);
            if (otherId == 0) result.Add(new Port { Slot = i, Pose = new Pose(pose.position + pose.rotation * slots[i].position, pose.rotation * slots[i].rotation) });
        }
        return result;
    }
    /// <summary>
    /// True if any of belt slots 4 through 11 is unconnected, meaning a sorter can still attach to
    /// this belt.
    /// </summary>
    internal static bool HasBeltPort(PlanetFactory factory, int id) {
        for (int slot = 4; slot < 12; slot++) {
            factory.ReadObjectConn(id, slot, out bool _, out int otherId, out int _);
            if (otherId == 0) return true;
        }
        return false;
    }
    /// <summary>
    /// A building endpoint must face the other end: the dot of its forward with the unit direction
    /// must exceed 0.45, roughly within 63 degrees. Belt ends skip the facing test. Coincident
    /// points (under 0.01 apart) never align.
    /// </summary>
    internal static bool Aligned(Vector3 sourceForward, Vector3 targetForward, Vector3 delta, bool sourceBelt, bool targetBelt) {
        if (delta.sqrMagnitude < 0.0001f) return false;
        Vector3 direction = delta.normalized;
        return (sourceBelt || Vector3.Dot(sourceForward, direction) > 0.45f) &&
               (targetBelt || Vector3.Dot(targetForward, -direction) > 0.45f);
    }

    /// <summary>
    /// Shows localized text at the cursor, when the build action and its model exist.
    /// </summary>
    private static void Message(BuildTool_Inserter tool, string text) {
        var action = ActionBuild.Invoke(tool, null) as PlayerAction_Build;
        if (action?.model != null) {
            action.model.cursorText = SyteTo.L10n.Text(text);
            action.model.cursorState = 0;
        }
    }

    /// <summary>
    /// Returning true runs the native method; false replaces it for this frame. Stage 0 selects the
    /// start object, stage 1 computes the connection preview.
    /// </summary>
    private static bool Preview(BuildTool_Inserter __instance) {
        if (enabled == null || !enabled.Value || !UtilitiesPlugin.Ready) return true;
        int start = (int)Start.GetValue(__instance), cast = (int)Cast.GetValue(__instance);
        PlayerController controller = (PlayerController)Controller.Invoke(__instance, null);
        int stage = controller.cmd.stage;
        // The native path handles a real or empty target at stage 0, and any stage where both ends
        // are non-negative, so the code below only runs when a ghost is one of the endpoints.
        if ((stage == 0 && cast >= 0) || (stage != 0 && start >= 0 && cast >= 0)) return true;
        PlanetFactory f = (PlanetFactory)Factory.GetValue(__instance);
        var previews = (List<BuildPreview>)Previews.Invoke(__instance, null);
        // Native preview lists and the confirm flag are reset first so nothing from an earlier
        // frame is built if this frame produces no preview.
        previews.Clear();
        foreach (string name in new[] { "posePairs", "startSlots", "endSlots" })
            (AccessTools.Field(typeof(BuildTool_Inserter), name).GetValue(__instance) as System.Collections.IList)?.Clear();
        Wait.SetValue(__instance, false);
        // Nothing is previewed while the cursor target is invalid or the pointer is over UI, and
        // the native method stays skipped.
        if (!(bool)Valid.GetValue(__instance) || VFInput.onGUI) return false;
        Vector3 cursor = (Vector3)Cursor.GetValue(__instance);
        // Stage 0: a click on a ghost that has free ports consumes the mouse press, records it as
        // the start with the click position, and advances to stage 1.
        if (stage == 0) {
            var ports = Ports(__instance, f, cast);
            Message(__instance, ports.Count > 0 ? "Essentials: select pending building / belt" : "Essentials: this ghost has no free sorter ports");
            if (ports.Count > 0 && VFInput._buildConfirm.onDown) {
                VFInput.UseMouseLeft();
                Start.SetValue(__instance, cast);
                StartPos.SetValue(__instance, cursor);
                controller.cmd.stage = 1;
            }
            return false;
        }
        // Stages other than 0 and 1 go back to the native method.
        if (stage != 1) return true;
        // If the start ghost vanished, selection resets to stage 0.
        if (!Exists(f, start)) {
            controller.cmd.stage = 0;
            Start.SetValue(__instance, 0);
            Message(__instance, "Essentials: starting construction was removed");
            return false;
        }
        // Hovering the start object itself, or nothing that exists, shows a prompt instead of a
        // preview.
        if (start == cast || !Exists(f, cast)) {
            Message(__instance, "Essentials: select the other building / belt");
            return false;
        }
        var sources = Ports(__instance, f, start);
        var targets = Ports(__instance, f, cast);
        Vector3 sourcePos = (Vector3)StartPos.GetValue(__instance);
        Port a = default, b = default;
        float best = float.MaxValue;
        // Picks the aligned pair with the lowest score: squared length plus 0.2 times the squared
        // distance from the source port to the first click, plus 0.5 times the squared distance
        // from the target port to the cursor. A 2-long link with each port 1 away scores 4 + 0.2 +
        // 0.5 = 4.7.
        foreach (var s in sources) foreach (var t in targets) {
            Vector3 delta = t.Pose.position - s.Pose.position;
            if (!Aligned(s.Pose.forward, t.Pose.forward, delta, s.Belt, t.Belt)) continue;
            float score = delta.sqrMagnitude + .2f * (s.Pose.position - sourcePos).sqrMagnitude + .5f * (t.Pose.position - cursor).sqrMagnitude;
            if (score < best) { best = score; a = s; b = t; }
        }
        // best still at MaxValue means no pair passed Aligned.
        if (best == float.MaxValue) { Message(__instance, "Essentials: no free aligned sorter connection"); return false; }
        Vector3 dir = (b.Pose.position - a.Pose.position).normalized;
        var item = (ItemProto)Hand.GetValue(__instance);
        var desc = (PrefabDesc)Desc.GetValue(__instance);
        if (item == null || desc == null) return false;
        // Belt ends look along the sorter direction with the outward vector as up; building ends
        // use the slot rotation, turned 180 degrees at the target so it faces back toward the
        // source. Input and output ids may be negative prebuild ids.
        var preview = new BuildPreview {
            item = item,
            desc = desc,
            needModel = true,
            isConnNode = false,
            lpos = a.Pose.position,
            lpos2 = b.Pose.position,
            lrot = a.Belt ? Quaternion.LookRotation(dir, a.Pose.position.normalized) : a.Pose.rotation,
            lrot2 = b.Belt ? Quaternion.LookRotation(dir, b.Pose.position.normalized) : b.Pose.rotation * Quaternion.Euler(0, 180, 0),
            inputObjId = start,
            outputObjId = cast,
            inputFromSlot = a.Slot,
            inputToSlot = 1,
            outputFromSlot = 0,
            outputToSlot = b.Slot,
            inputOffset = 0,
            outputOffset = 0,
            condition = EBuildCondition.Ok
        };
        var action = ActionBuild.Invoke(__instance, null) as PlayerAction_Build;
        // The sort filter is carried over from the held sorter's template preview when that
        // template is an inserter.
        if (action?.templatePreviews != null && action.templatePreviews.Count > 0 && action.templatePreviews[0]?.desc?.isInserter == true)
            preview.filterId = action.templatePreviews[0].filterId;
        previews.Add(preview);
        // Setting waitForConfirm lets the native build flow place the single preview on click.
        Wait.SetValue(__instance, true);
        Message(__instance, "Essentials: connect pending construction");
        return false;
    }

    /// <summary>
    /// Gives prebuild colliders the negated id used for prebuilds everywhere else, and reports
    /// their type as Entity, so the native checks compare them to the preview's endpoint ids; with
    /// the setting off or for other colliders the values pass through unchanged.
    /// </summary>
    internal static int SignedCollider(ref ColliderData data) => enabled != null && !enabled.Value || data.objType != EObjectType.Prebuild ? data.objId : -data.objId;
    internal static EObjectType ColliderType(ref ColliderData data) =>
        enabled != null && !enabled.Value || data.objType != EObjectType.Prebuild ? data.objType : EObjectType.Entity;
    /// <summary>
    /// Replaces every call to ColliderData's objId and objType getters with the static helpers
    /// above; the helpers take the struct by ref, which matches the address already on the stack
    /// for the instance getter.
    /// </summary>
    internal static IEnumerable<CodeInstruction> ColliderIds(IEnumerable<CodeInstruction> source) {
        var list = source.ToList();
        int ids = 0, types = 0;
        var objId = AccessTools.PropertyGetter(typeof(ColliderData), nameof(ColliderData.objId));
        var objType = AccessTools.PropertyGetter(typeof(ColliderData), nameof(ColliderData.objType));
        foreach (var instruction in list) {
            if (instruction.Calls(objId)) {
                instruction.opcode = OpCodes.Call;
                instruction.operand = AccessTools.Method(typeof(GhostSorters), nameof(SignedCollider));
                ids++;
            } else if (instruction.Calls(objType)) {
                instruction.opcode = OpCodes.Call;
                instruction.operand = AccessTools.Method(typeof(GhostSorters), nameof(ColliderType));
                types++;
            }
        }
        // The native method is expected to hold exactly three objId and two objType reads; any
        // other count throws, so the patch fails rather than rewriting the wrong calls.
        if (ids != 3 || types != 2) throw new System.InvalidOperationException("Astral ghost sorter: unexpected native collision pattern " + ids + "/" + types);
        return list;
    }
}
