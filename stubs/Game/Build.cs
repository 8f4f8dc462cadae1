// Stand-in for the game (Assembly-CSharp): the player's build tools, dismantling and blueprints.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public enum EBuildCondition { Ok = 0, Collide = 1, TooFar = 2 }

public class BuildPreview
{
    public ItemProto item; public PrefabDesc desc; public bool needModel, isConnNode;
    public Vector3 lpos, lpos2; public Quaternion lrot = Quaternion.identity, lrot2 = Quaternion.identity;
    public int objId, inputObjId, outputObjId, inputFromSlot, inputToSlot, outputFromSlot, outputToSlot, inputOffset, outputOffset, filterId;
    public EBuildCondition condition;
}

public class BuildModel { public string cursorText = ""; public int cursorState; }

public class CommandState { public int mode, stage; }

public class BlueprintBuilding { public int index; public short itemId; public Vector3 localPos; }
public class BlueprintData
{
    public BlueprintBuilding[] buildings = new BlueprintBuilding[0];
    public int[] reforms = new int[0];
    public BlueprintData Clone() => new BlueprintData { buildings = buildings.Select(b => new BlueprintBuilding { index = b.index, itemId = b.itemId, localPos = b.localPos }).ToArray(), reforms = (int[])reforms.Clone() };
    public void ClearReforms() { reforms = new int[0]; }
}

public class PlayerController
{
    public readonly Player player;
    public PlayerAction_Build actionBuild;
    public CommandState cmd = new CommandState();
    public PlayerController(Player player) { this.player = player; actionBuild = new PlayerAction_Build(this); }
    public void OpenBlueprintCopyMode(bool fromHotkey)
    {
        actionBuild.SetTool(actionBuild.blueprintCopyTool); actionBuild.blueprintCopyTool.selectedObjIds.Clear(); actionBuild.blueprintCopyTool.blueprint = null;
    }
    public void OpenBlueprintPasteMode(BlueprintData blueprint, string path, bool fromHotkey)
    {
        actionBuild.SetTool(actionBuild.blueprintPasteTool); actionBuild.blueprintPasteTool.blueprint = blueprint;
    }
}

public class PlayerAction_Build
{
    public readonly PlayerController controller;
    public PlanetFactory factory;
    public BuildModel model = new BuildModel();
    public List<BuildPreview> buildPreviews = new List<BuildPreview>();
    public List<BuildPreview> templatePreviews = new List<BuildPreview>();
    public BuildTool_None noneTool; public BuildTool_Click clickTool; public BuildTool_Inserter inserterTool;
    public BuildTool_BlueprintCopy blueprintCopyTool; public BuildTool_BlueprintPaste blueprintPasteTool;
    public BlueprintData blueprintClipboard;
    public BuildTool activeTool;
    public PlayerAction_Build(PlayerController c)
    {
        controller = c;
        noneTool = new BuildTool_None(c); clickTool = new BuildTool_Click(c); inserterTool = new BuildTool_Inserter(c);
        blueprintCopyTool = new BuildTool_BlueprintCopy(c); blueprintPasteTool = new BuildTool_BlueprintPaste(c);
    }
    public void Init(PlanetFactory f) { factory = f; foreach (var t in new BuildTool[] { noneTool, clickTool, inserterTool, blueprintCopyTool, blueprintPasteTool }) t.factory = f; SetTool(null); }
    /// <summary>Opens a tool (null leaves build mode), as the game's build menu does.</summary>
    public void SetTool(BuildTool tool)
    {
        foreach (var t in new BuildTool[] { clickTool, inserterTool, blueprintCopyTool, blueprintPasteTool }) t.active = t == tool;
        activeTool = tool; buildPreviews.Clear(); controller.cmd.stage = 0; controller.cmd.mode = tool == null ? 0 : 1;
        if (GameCamera.instance != null) GameCamera.instance.isBuildMode = tool != null;
    }
    /// <summary>Dismantles a building (positive id) or pending building (negative id) and refunds its item.</summary>
    public bool DoDismantleObject(int objId)
    {
        var f = factory; if (f == null || !f.Exists(objId)) return false;
        short proto = f.ObjectProto(objId);
        if (objId > 0) f.RemoveEntityWithComponents(objId); else f.RemovePrebuildWithComponents(-objId);
        controller.player.package.AddItem(proto, 1, 0, out _);
        return true;
    }
}

public class BuildTool
{
    readonly PlayerController owner;
    public PlanetFactory factory;
    public bool active;
    public BuildTool(PlayerController c) { owner = c; }
    public PlayerController controller => owner;
    public PlayerAction_Build actionBuild => owner.actionBuild;
    public List<BuildPreview> buildPreviews => owner.actionBuild.buildPreviews;
    public Pose GetObjectPose(int objId) => factory.ObjectPose(objId);
    public PrefabDesc GetPrefabDesc(int objId) => LDB.items.Select(factory.ObjectProto(objId))?.prefabDesc;
    public Pose[] GetLocalSlots(int objId) => GetPrefabDesc(objId)?.slotPoses ?? new Pose[0];
    /// <summary>Places every preview as a pending building, paid from the player's package.</summary>
    protected void PlacePreviews()
    {
        foreach (var bp in buildPreviews)
        {
            if (bp.condition != EBuildCondition.Ok || controller.player.package.TakeItem(bp.item.ID, 1) == 0) continue;
            int id = factory.AddPrebuildData(new PrebuildData { protoId = (short)bp.item.ID, pos = bp.lpos, rot = bp.lrot });
            bp.objId = -id;
            if (bp.desc != null && bp.desc.isInserter)
            {
                if (bp.inputObjId != 0) factory.WriteObjectConn(bp.inputObjId, bp.inputFromSlot, true, -id, bp.inputToSlot);
                if (bp.outputObjId != 0) factory.WriteObjectConn(bp.outputObjId, bp.outputToSlot, false, -id, bp.outputFromSlot);
            }
        }
    }
}

public class BuildTool_None : BuildTool { public BuildTool_None(PlayerController c) : base(c) { } }
public class BuildTool_BlueprintPaste : BuildTool { public BlueprintData blueprint; public BuildTool_BlueprintPaste(PlayerController c) : base(c) { } }

public class BuildTool_BlueprintCopy : BuildTool
{
    public HashSet<int> selectedObjIds = new HashSet<int>();
    public BlueprintData blueprint;
    public BuildTool_BlueprintCopy(PlayerController c) : base(c) { }
    /// <summary>Copies every selected building or pending building that still exists.</summary>
    public void RefreshBlueprintData()
    {
        var list = new List<BlueprintBuilding>();
        foreach (int id in selectedObjIds.OrderBy(i => i))
        {
            if (factory.Exists(id)) list.Add(new BlueprintBuilding { index = list.Count, itemId = factory.ObjectProto(id), localPos = factory.ObjectPose(id).position });
        }
        blueprint = new BlueprintData { buildings = list.ToArray(), reforms = new[] { 1 } };
    }
    /// <summary>Ctrl+V in copy mode: the copied selection goes straight into paste mode.</summary>
    public void UseToPasteNow()
    {
        RefreshBlueprintData(); actionBuild.blueprintClipboard = blueprint; controller.OpenBlueprintPasteMode(blueprint, "", true);
    }
}

public class BuildTool_Click : BuildTool
{
    public Pose[] belt_slots;
    public BuildTool_Click(PlayerController c) : base(c)
    {
        belt_slots = new Pose[12];
        for (int i = 0; i < 12; i++) belt_slots[i] = new Pose(Quaternion.Euler(0, i * 30, 0) * new Vector3(0, 0, .5f), Quaternion.Euler(0, i * 30, 0));
    }
    public void CreatePrebuilds() { PlacePreviews(); }

    /// <summary>
    /// Attaches a sorter preview's far end to the nearest built belt: the nearest belt and its
    /// nearest belt slot give the end's pose. Pending belts are left alone.
    /// </summary>
    public bool MatchInserter(BuildPreview bp)
    {
        PlanetFactory f = factory;
        Vector3 end = bp.lpos2;
        float best = float.MaxValue;
        float nearest = 4f;
        Pose pose = default;
        Pose[] slots = belt_slots;
        int i = 0;
        int count = 0;
        Vector3 position = bp.lpos2;
        Quaternion rotation = bp.lrot2;
        int objectId = 0;
        float distance = 0f;
        int targetSlot = 0;
        int offset = 0;
        bool found = false;
        int candidate = 0;
        int castId = 0;
        float slotDistance = 0f;
        int slot = -1;
        for (i = 1 - f.prebuildCursor; i < f.entityCursor; i++)
        {
            candidate = i;
            if (!f.Exists(candidate) || !(LDB.items.Select(f.ObjectProto(candidate))?.prefabDesc?.isBelt ?? false)) continue;
            distance = (f.ObjectPose(candidate).position - end).magnitude;
            if (distance < nearest) { nearest = distance; castId = candidate; count++; }
        }
        if (count == 0) return false;
        pose = f.ObjectPose(castId);
        for (i = 0; i < slots.Length; i++)
        {
            slotDistance = (pose.position + pose.rotation * slots[i].position - end).sqrMagnitude;
            if (slotDistance < best) { best = slotDistance; slot = i; }
        }
        if (castId < 0) goto Native;
        goto Native;
    Apply:
        bp.lpos2 = position; bp.lrot2 = rotation; bp.outputObjId = objectId; bp.outputToSlot = targetSlot; bp.outputOffset = offset;
        return found;
    Native:
        if (castId > 0 && slot >= 0)
        {
            position = pose.position + pose.rotation * slots[slot].position;
            rotation = pose.rotation * slots[slot].rotation;
            objectId = castId; targetSlot = -1; offset = 0; found = true;
        }
        if (found) goto Apply;
        return found;
    }
}

public class BuildTool_Inserter : BuildTool
{
    public int startObjectId, castObjectId;
    public Vector3 startObjectPos, cursorTarget;
    public bool cursorValid, waitForConfirm;
    public ItemProto handItem;
    public PrefabDesc handPrefabDesc;
    public List<Pose> posePairs = new List<Pose>();
    public List<int> startSlots = new List<int>(), endSlots = new List<int>();
    public BuildTool_Inserter(PlayerController c) : base(c) { }

    /// <summary>
    /// The game's sorter placement between two built objects: a confirm click on the first picks
    /// the start; on the second, a preview joins their nearest free slots.
    /// </summary>
    public void DeterminePreviews()
    {
        buildPreviews.Clear(); posePairs.Clear(); startSlots.Clear(); endSlots.Clear(); waitForConfirm = false;
        if (!cursorValid || castObjectId <= 0) { actionBuild.model.cursorText = "Select a building"; return; }
        if (controller.cmd.stage == 0)
        {
            actionBuild.model.cursorText = "Select the sorter's start";
            if (VFInput._buildConfirm.onDown) { startObjectId = castObjectId; startObjectPos = cursorTarget; controller.cmd.stage = 1; }
            return;
        }
        if (startObjectId <= 0 || startObjectId == castObjectId) return;
        var a = GetObjectPose(startObjectId); var b = GetObjectPose(castObjectId);
        buildPreviews.Add(new BuildPreview { item = handItem, desc = handPrefabDesc, lpos = a.position, lpos2 = b.position, inputObjId = startObjectId, outputObjId = castObjectId, condition = EBuildCondition.Ok,
            inputFromSlot = FreeSlot(startObjectId, b.position), inputToSlot = 1, outputToSlot = FreeSlot(castObjectId, a.position) });
        waitForConfirm = true; actionBuild.model.cursorText = "Connect";
    }

    /// <summary>A sorter may touch only the two objects it joins; any other collider blocks it.</summary>
    public bool CheckBuildConditions()
    {
        bool ok = true;
        foreach (var bp in buildPreviews)
        {
            ColliderData[] hits = factory.Colliders(bp.lpos, bp.lpos2);
            for (int i = 0; i < hits.Length; i++)
            {
                if (hits[i].objType == EObjectType.Entity && (hits[i].objId == bp.inputObjId || hits[i].objId == bp.outputObjId)) continue;
                bp.condition = EBuildCondition.Collide;
                actionBuild.model.cursorText = "Collides with " + (hits[i].objType == EObjectType.Entity ? "building " : "construction ") + hits[i].objId;
                ok = false;
            }
        }
        return ok;
    }
    /// <summary>The object's free slot nearest to a point.</summary>
    int FreeSlot(int objId, Vector3 toward)
    {
        var pose = GetObjectPose(objId); var slots = GetLocalSlots(objId); int best = 0; float nearest = float.MaxValue;
        for (int i = 0; i < slots.Length; i++)
        {
            factory.ReadObjectConn(objId, i, out _, out int other, out _);
            float d = (pose.position + pose.rotation * slots[i].position - toward).sqrMagnitude;
            if (other == 0 && d < nearest) { nearest = d; best = i; }
        }
        return best;
    }
    public void CreatePrebuilds() { PlacePreviews(); buildPreviews.Clear(); controller.cmd.stage = 0; startObjectId = 0; }
}
