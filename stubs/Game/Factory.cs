// Stand-in for the game (Assembly-CSharp): a planet factory's pools of buildings (entities) and
// pending constructions (prebuilds), their components, connections and colliders.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public struct EntityData { public int id; public short protoId; public Vector3 pos; public Quaternion rot; public int storageId, stationId; }
public struct PrebuildData { public int id; public short protoId; public Vector3 pos; public Quaternion rot; public bool isDestroyed; }

public enum EObjectType { Entity = 0, Vegetable = 1, Vein = 2, Prebuild = 3 }
public struct ColliderData
{
    int id; EObjectType type;
    public ColliderData(int id, EObjectType type) { this.id = id; this.type = type; }
    public int objId => id;
    public EObjectType objType => type;
}

public class PrefabDesc
{
    public bool isInserter, isBelt, isStation, isStellarStation, isCollectStation, isVeinCollector, isStorage;
    public int stationMaxItemKinds, stationMaxItemCount, stationMaxDroneCount, stationMaxShipCount, storageSize;
    /// <summary>Where sorters attach, relative to the building.</summary>
    public Pose[] slotPoses = new Pose[0];
}

public class PlanetFactory
{
    public readonly GameData gameData; public readonly PlanetData planet;
    public int planetId => planet.id;
    public EntityData[] entityPool = new EntityData[64];
    public PrebuildData[] prebuildPool = new PrebuildData[64];
    public int entityCursor = 1, prebuildCursor = 1;
    readonly Stack<int> entityRecycle = new Stack<int>(), prebuildRecycle = new Stack<int>();
    public FactoryStorage factoryStorage = new FactoryStorage();
    public PlanetTransport transport = new PlanetTransport();
    readonly Dictionary<long, int[]> connections = new Dictionary<long, int[]>();

    public PlanetFactory(GameData data, PlanetData planet) { gameData = data; this.planet = planet; }

    public int AddPrebuildData(PrebuildData data)
    {
        int id = prebuildRecycle.Count > 0 ? prebuildRecycle.Pop() : prebuildCursor++;
        if (id >= prebuildPool.Length) Array.Resize(ref prebuildPool, prebuildPool.Length * 2);
        data.id = id; data.isDestroyed = false; prebuildPool[id] = data; return id;
    }
    public void RemovePrebuildWithComponents(int id)
    {
        if (id <= 0 || id >= prebuildCursor || prebuildPool[id].id != id) return;
        prebuildPool[id].id = 0; prebuildPool[id].isDestroyed = true; prebuildRecycle.Push(id);
        foreach (var key in connections.Keys.Where(k => (int)(k >> 8) == -id).ToArray()) Disconnect(-id, (int)(key & 0xff));
    }
    public int AddEntityData(EntityData entity)
    {
        int id = entityRecycle.Count > 0 ? entityRecycle.Pop() : entityCursor++;
        if (id >= entityPool.Length) Array.Resize(ref entityPool, entityPool.Length * 2);
        entity.id = id; entityPool[id] = entity; return id;
    }
    /// <summary>Adds a building and its storage or station; prebuildId is the construction it completes.</summary>
    public int AddEntityDataWithComponents(EntityData entity, int prebuildId)
    {
        int id = AddEntityData(entity);
        var desc = LDB.items.Select(entity.protoId)?.prefabDesc;
        if (desc != null && desc.isStorage && entityPool[id].storageId == 0)
        {
            var s = new StorageComponent(desc.storageSize) { id = factoryStorage.storagePool.Length };
            factoryStorage.storagePool = GameData.Append(factoryStorage.storagePool, s); entityPool[id].storageId = s.id;
        }
        if (desc != null && desc.isStation && entityPool[id].stationId == 0)
        {
            var s = new StationComponent { id = transport.stationPool.Length, entityId = id, planetId = planetId, shipDockPos = entity.pos, shipDockRot = entity.rot };
            transport.stationPool = GameData.Append(transport.stationPool, s); entityPool[id].stationId = s.id;
            s.Init(s.id, id, desc);
            if (s.isStellar) { s.gid = gameData.galacticTransport.stationPool.Length; gameData.galacticTransport.stationPool = GameData.Append(gameData.galacticTransport.stationPool, s); }
        }
        return id;
    }
    public void RemoveEntityWithComponents(int id, bool force = false)
    {
        if (id <= 0 || id >= entityCursor || entityPool[id].id != id) return;
        if (entityPool[id].storageId > 0) factoryStorage.storagePool[entityPool[id].storageId] = null;
        if (entityPool[id].stationId > 0) transport.stationPool[entityPool[id].stationId] = null;
        foreach (var key in connections.Keys.Where(k => (int)(k >> 8) == id).ToArray()) Disconnect(id, (int)(key & 0xff));
        entityPool[id] = default; entityRecycle.Push(id);
    }
    /// <summary>
    /// Only the building's protoId changes here; the game's upgrade also updates the building's
    /// model and components to match the new item.
    /// </summary>
    public void UpgradeEntityWithComponents(int id, ItemProto newProto)
    {
        if (id > 0 && id < entityCursor && entityPool[id].id == id) entityPool[id].protoId = (short)newProto.ID;
    }
    /// <summary>The game's construction completes a pending building: the building, then the prebuild goes.</summary>
    public int BuildFinally(int prebuildId)
    {
        var p = prebuildPool[prebuildId]; if (p.id != prebuildId || p.isDestroyed) return 0;
        int id = AddEntityDataWithComponents(new EntityData { protoId = p.protoId, pos = p.pos, rot = p.rot }, prebuildId);
        foreach (var key in connections.Keys.Where(k => (int)(k >> 8) == -prebuildId).ToArray()) { var c = connections[key]; Disconnect(-prebuildId, (int)(key & 0xff)); WriteObjectConn(id, (int)(key & 0xff), c[2] == 1, c[0], c[1]); }
        RemovePrebuildWithComponents(prebuildId);
        return id;
    }

    static long Key(int objId, int slot) => ((long)objId << 8) | (uint)(slot & 0xff);
    public void WriteObjectConn(int objId, int slot, bool isOutput, int otherObjId, int otherSlot)
    {
        connections[Key(objId, slot)] = new[] { otherObjId, otherSlot, isOutput ? 1 : 0 };
        if (otherObjId != 0) connections[Key(otherObjId, otherSlot)] = new[] { objId, slot, isOutput ? 0 : 1 };
    }
    void Disconnect(int objId, int slot)
    {
        if (!connections.TryGetValue(Key(objId, slot), out var c)) return;
        connections.Remove(Key(objId, slot)); connections.Remove(Key(c[0], c[1]));
    }
    public void ReadObjectConn(int objId, int slot, out bool isOutput, out int otherObjId, out int otherSlot)
    {
        if (connections.TryGetValue(Key(objId, slot), out var c)) { otherObjId = c[0]; otherSlot = c[1]; isOutput = c[2] == 1; }
        else { otherObjId = 0; otherSlot = 0; isOutput = false; }
    }

    /// <summary>Pose of a building (positive id) or pending building (negative id).</summary>
    public Pose ObjectPose(int objId) => objId > 0 ? new Pose(entityPool[objId].pos, entityPool[objId].rot) : new Pose(prebuildPool[-objId].pos, prebuildPool[-objId].rot);
    /// <summary>Whether a building (positive id) or pending building (negative id) is still in its pool.</summary>
    internal bool Exists(int objId) => objId > 0 ? objId < entityCursor && entityPool[objId].id == objId : objId < 0 && -objId < prebuildCursor && prebuildPool[-objId].id == -objId;
    public short ObjectProto(int objId) => objId > 0 ? entityPool[objId].protoId : objId < 0 ? prebuildPool[-objId].protoId : (short)0;
    /// <summary>Every building and pending building whose 2 m collider touches the segment a–b.</summary>
    public ColliderData[] Colliders(Vector3 a, Vector3 b)
    {
        var hits = new List<ColliderData>();
        for (int i = 1; i < entityCursor; i++) if (entityPool[i].id == i && Near(entityPool[i].pos, a, b)) hits.Add(new ColliderData(i, EObjectType.Entity));
        for (int i = 1; i < prebuildCursor; i++) if (prebuildPool[i].id == i && !prebuildPool[i].isDestroyed && Near(prebuildPool[i].pos, a, b)) hits.Add(new ColliderData(i, EObjectType.Prebuild));
        return hits.ToArray();
    }
    static bool Near(Vector3 p, Vector3 a, Vector3 b)
    {
        var ab = b - a; float t = ab.sqrMagnitude < 1e-6f ? 0 : Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude);
        return (a + ab * t - p).sqrMagnitude <= 4f;
    }
    /// <summary>Builds a finished building at once, as the game does for the world's starting buildings.</summary>
    public int NewStorage(Vector3 pos, int proto) => AddEntityDataWithComponents(new EntityData { protoId = (short)proto, pos = pos, rot = Quaternion.identity }, 0);
    public int NewStation(Vector3 pos, int proto) => AddEntityDataWithComponents(new EntityData { protoId = (short)proto, pos = pos, rot = Quaternion.identity }, 0);
}
