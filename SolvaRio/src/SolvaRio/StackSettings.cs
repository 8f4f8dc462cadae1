/*
 * Overrides item stack sizes from host-supplied or local settings and pushes the new limits into
 * player, reactor, remote and factory storages. Install hooks Apply after static storage data
 * loads and after an optional external catalog pass, refreshes storages after import, and rewrites
 * filter stack sizes. Zero restores each item's first-seen size.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;

namespace SolvaRio;
internal static class StackSettings
{
    /// <summary>
    /// Set while Apply runs so a re-entrant call, such as a patched method firing again, returns at
    /// once.
    /// </summary>
    private static bool applying;
    /// <summary>
    /// Keyed by item ID; holds the first stack size seen, so later passes never record an already
    /// overridden value.
    /// </summary>
    private static readonly Dictionary<int,int> Original = new Dictionary<int,int>();
    /// <summary>
    /// Accepts 0 to 30000 inclusive; 0 means keep the item's original size.
    /// </summary>
    internal static bool Valid(int value) { return value >= 0 && value <= 30000; }
    internal static void Install(HarmonyLib.Harmony h)
    {
        // Priority.Last lets these patches run after other mods' patches on the same methods.
        h.Patch(AccessTools.Method(typeof(StorageComponent), "LoadStatic"), postfix: new HarmonyMethod(typeof(StackSettings), "Apply") { priority = Priority.Last });
        h.Patch(AccessTools.Method(typeof(StorageComponent), "Import"), postfix: new HarmonyMethod(typeof(StackSettings), "Imported") { priority = Priority.Last });
        h.Patch(AccessTools.Method(typeof(StorageComponent), "SetFilterDirect"), prefix: new HarmonyMethod(typeof(StackSettings), "Filter") { priority = Priority.Last });
        var stackMod = AccessTools.TypeByName("ModJoseGenesisTest.StackSizes16");
        if (stackMod != null) h.Patch(AccessTools.Method(stackMod, "ApplyCatalog"), postfix: new HarmonyMethod(typeof(StackSettings), "Apply") { priority = Priority.Last });
    }
    internal static void Apply()
    {
        if (applying || UtilitiesPlugin.Instance == null || LDB.items?.dataArray == null) return;
        applying = true;
        try
        {
            bool client = UtilitiesPlugin.IsClient();
            // Host values win; a client without them gets 0, which restores originals.
            int material = UtilitiesPlugin.HostItems ?? (client ? 0 : UtilitiesPlugin.Instance.materials.Value);
            int building = UtilitiesPlugin.HostBuildings ?? (client ? 0 : UtilitiesPlugin.Instance.buildings.Value);
            int[] vanilla = StorageComponent.itemStackCount;
            foreach (ItemProto item in LDB.items.dataArray)
            {
                if (item == null) continue;
                if (!Original.ContainsKey(item.ID)) Original[item.ID] = item.StackSize;
                // Example: building 500, material 0; a buildable item gets 500, any other item its
                // original size.
                int wanted = item.CanBuild || item.BuildMode > 0 ? building : material;
                item.StackSize = wanted > 0 ? wanted : Original[item.ID];
                // Mirrors the size into the static per-ID table, skipping IDs outside its bounds.
                if (vanilla != null && item.ID > 0 && item.ID < vanilla.Length) vanilla[item.ID] = item.StackSize;
            }
            Refresh(GameMain.mainPlayer?.package); Refresh(GameMain.mainPlayer?.mecha?.reactorStorage); NebulaBridge.RefreshRemoteStacks();
            PlanetFactory[] factories = GameMain.data?.factories;
            if (factories != null) foreach (PlanetFactory factory in factories) { StorageComponent[] pool = factory?.factoryStorage?.storagePool; if (pool == null) continue; foreach (StorageComponent store in pool) Refresh(store); }
        }
        finally { applying = false; }
    }
    internal static void Refresh(StorageComponent storage)
    {
        if (storage?.grids == null) return;
        bool changed = false;
        for (int i = 0; i < storage.grids.Length; i++)
        {
            StorageComponent.GRID grid = storage.grids[i];
            // An empty grid still takes its size from its filter item.
            int id = grid.itemId > 0 ? grid.itemId : grid.filter;
            ItemProto proto = id > 0 ? LDB.items.Select(id) : null;
            if (proto == null) continue;
            // Never drops below the current count: 300 items under a new limit of 100 keeps 300.
            int wanted = Math.Max(proto.StackSize, grid.count);
            if (storage.grids[i].stackSize != wanted) { storage.grids[i].stackSize = wanted; changed = true; }
        }
        if (changed) { storage.ResetOptimizationFlags(); storage.changed = true; }
        SafeStackLimits.Track(storage);
    }
    private static void Imported(StorageComponent __instance) { Refresh(__instance); }
    /// <summary>
    /// For a positive item ID, replaces the requested stack size with the item's size, at least 1,
    /// or 1 if the ID is unknown.
    /// </summary>
    private static void Filter(int __1, ref int __2) { if (__1 > 0) __2 = Math.Max(1, LDB.items.Select(__1)?.StackSize ?? 1); }
}
