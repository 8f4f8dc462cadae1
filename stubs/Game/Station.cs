// Stand-in for the game (Assembly-CSharp): logistics stations and belts. Like the game's own code,
// the station and belt routines read at most six slots (five items and a warper).
using System;
using System.IO;
using UnityEngine;

public enum ELogisticStorage { None, Supply, Demand }
public struct StationStore { public int itemId, count, inc, max, localOrder, remoteOrder; public ELogisticStorage localLogic, remoteLogic; }
public struct StationPriorityLock { public byte priorityIndex; public int lockTick; }
public struct DroneData { public int endId; }
public struct ShipData { public int planetB; }
public struct LocalLogisticOrder { public int otherStationId; }
public struct RemoteLogisticOrder { public int otherStationGId; }
public struct SupplyDemandPair { public int supplyId, demandId; }
public class ShipRenderingData { }
public class ShipUIRenderingData { }

public class StationComponent
{
    public int id, gid, entityId, planetId;
    public bool isStellar, isCollector, isVeinCollector;
    public StationStore[] storage;
    public int[] needs = new int[6];
    public StationPriorityLock[] priorityLocks;
    public int[] remotePairProcesses = new int[6];
    public SupplyDemandPair[] localPairs, remotePairs;
    public int localPairCount;
    public int[] remotePairOffsets;
    public DroneData[] workDroneDatas; public LocalLogisticOrder[] workDroneOrders;
    public ShipData[] workShipDatas; public RemoteLogisticOrder[] workShipOrders;
    public ShipRenderingData[] shipRenderers; public ShipUIRenderingData[] shipUIRenderers;
    public Vector3[] shipDiskPos; public Quaternion[] shipDiskRot;
    public Vector3 shipDockPos; public Quaternion shipDockRot = Quaternion.identity;
    public int workDroneCount, workShipCount, warperCount, warperMaxCount;

    /// <summary>Sizes a new station from its item's descriptor and the researched extra storage.</summary>
    public void Init(int id, int entityId, PrefabDesc desc)
    {
        this.id = id; this.entityId = entityId;
        isStellar = desc.isStellarStation; isCollector = desc.isCollectStation; isVeinCollector = desc.isVeinCollector;
        int extra = isStellar ? GameMain.history?.remoteStationExtraStorage ?? 0 : GameMain.history?.localStationExtraStorage ?? 0;
        storage = new StationStore[desc.stationMaxItemKinds];
        for (int i = 0; i < storage.Length; i++) storage[i].max = desc.stationMaxItemCount + extra;
        priorityLocks = new StationPriorityLock[storage.Length];
        localPairs = new SupplyDemandPair[16]; remotePairs = new SupplyDemandPair[16]; remotePairOffsets = new int[6];
        workDroneDatas = new DroneData[desc.stationMaxDroneCount]; workDroneOrders = new LocalLogisticOrder[desc.stationMaxDroneCount];
        if (isStellar)
        {
            int ships = desc.stationMaxShipCount;
            workShipDatas = new ShipData[ships]; workShipOrders = new RemoteLogisticOrder[ships]; shipRenderers = new ShipRenderingData[ships]; shipUIRenderers = new ShipUIRenderingData[ships];
            shipDiskPos = new Vector3[ships]; shipDiskRot = new Quaternion[ships]; warperMaxCount = 50;
            for (int i = 0; i < ships; i++) { var r = Quaternion.Euler(0, 360f / ships * i, 0); shipDiskPos[i] = shipDockPos + shipDockRot * (r * new Vector3(0, 0, 11.5f)); shipDiskRot[i] = shipDockRot * r; }
        }
    }

    public void Export(BinaryWriter w)
    {
        w.Write(isStellar); w.Write(storage.Length);
        foreach (var s in storage) { w.Write(s.itemId); w.Write(s.count); w.Write(s.inc); w.Write(s.max); w.Write((int)s.localLogic); w.Write((int)s.remoteLogic); }
        w.Write(workDroneDatas?.Length ?? 0); w.Write(workShipDatas?.Length ?? 0);
    }
    public void Import(BinaryReader r)
    {
        isStellar = r.ReadBoolean(); storage = new StationStore[r.ReadInt32()];
        for (int i = 0; i < storage.Length; i++) storage[i] = new StationStore { itemId = r.ReadInt32(), count = r.ReadInt32(), inc = r.ReadInt32(), max = r.ReadInt32(), localLogic = (ELogisticStorage)r.ReadInt32(), remoteLogic = (ELogisticStorage)r.ReadInt32() };
        workDroneDatas = new DroneData[r.ReadInt32()]; workDroneOrders = new LocalLogisticOrder[workDroneDatas.Length];
        int ships = r.ReadInt32();
        if (isStellar) { workShipDatas = new ShipData[ships]; workShipOrders = new RemoteLogisticOrder[ships]; shipDiskPos = new Vector3[ships]; shipDiskRot = new Quaternion[ships]; }
        needs = new int[6]; priorityLocks = new StationPriorityLock[storage.Length]; remotePairProcesses = new int[6];
    }

    /// <summary>needs[0..4] ask for slot items below max; needs[5] asks for warpers.</summary>
    public void UpdateNeeds()
    {
        for (int i = 0; i < 5; i++) needs[i] = i < storage.Length && storage[i].count < storage[i].max ? storage[i].itemId : 0;
        needs[5] = isStellar && warperCount < warperMaxCount ? 1210 : 0;
    }

    /// <summary>Takes from the rear of each input belt what the station needs.</summary>
    public void UpdateInputSlots(CargoPath[] belts)
    {
        if (needs[0] == 0 && needs[1] == 0 && needs[2] == 0 && needs[3] == 0 && needs[4] == 0 && needs[5] == 0) return;
        foreach (var belt in belts)
        {
            int item = belt.TryPickItemAtRear(needs, out int index, out byte stack, out byte inc);
            if (item == 0 || index < 0) continue;
            if (item == 1210 && index == needs.Length - 1) warperCount += stack;
            else { storage[index].count += stack; storage[index].inc += inc; }
        }
    }

    int Find(int itemId, int count, bool remote, ELogisticStorage logic)
    {
        for (int i = 0; i < storage.Length && i < 6; i++)
        {
            var s = storage[i];
            if (s.itemId == itemId && (remote ? s.remoteLogic : s.localLogic) == logic && (logic == ELogisticStorage.Demand ? s.max - s.count : s.count) >= count) return i;
        }
        return -1;
    }
    public int HasLocalSupply(int itemId, int count) => Find(itemId, count, false, ELogisticStorage.Supply);
    public int HasLocalDemand(int itemId, int count) => Find(itemId, count, false, ELogisticStorage.Demand);
    public int HasRemoteSupply(int itemId, int count) => Find(itemId, count, true, ELogisticStorage.Supply);
    public int HasRemoteDemand(int itemId, int count) => Find(itemId, count, true, ELogisticStorage.Demand);

    public int AddItem(int itemId, int count, int inc)
    {
        for (int i = 0; i < storage.Length && i < 6; i++) if (storage[i].itemId == itemId) { storage[i].count += count; storage[i].inc += inc; return count; }
        return 0;
    }

    /// <summary>Takes an item for a belt; with needs given, only an item among them.</summary>
    public void TakeItem(ref int itemId, ref int count, int[] needs, out int inc)
    {
        inc = 0;
        if (needs != null && needs[0] != itemId && needs[1] != itemId && needs[2] != itemId && needs[3] != itemId && needs[4] != itemId && needs[5] != itemId) { itemId = 0; count = 0; return; }
        for (int i = 0; i < storage.Length; i++)
        {
            if (storage[i].itemId != itemId) continue;
            int n = Math.Min(count, storage[i].count); storage[i].count -= n; count = n; return;
        }
        itemId = 0; count = 0;
    }
}

/// <summary>A belt; its rear holds items waiting to be picked up, as (item, stack) pairs.</summary>
public class CargoPath
{
    public readonly System.Collections.Generic.List<int> rear = new System.Collections.Generic.List<int>();
    /// <summary>
    /// Every pick here gives a stack of 1 and an inc of 0, whatever was queued; the game's belt
    /// reports the stack count and inc of the cargo it takes.
    /// </summary>
    public int TryPickItemAtRear(int[] needs, out int needIdx, out byte stack, out byte inc)
    {
        needIdx = -1; stack = 0; inc = 0;
        if (rear.Count == 0) return 0;
        int item = rear[0];
        for (int i = 0; i < 6; i++)
            if (needs[i] == item) { needIdx = i; stack = 1; rear.RemoveAt(0); return item; }
        return 0;
    }
}
