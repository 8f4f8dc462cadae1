/*
 * Changes logistics stations to follow the slot count, capacity factor and fleet limits in
 * StationPolicy.Current. It works by rewriting the station prefab descriptors and by patching
 * station and cargo methods through Harmony. Install binds the new-game defaults and adds the
 * patches. Tick runs Apply whenever the loaded world or a researched storage bonus changes, and
 * Apply reconfigures every station while holding Gate. Init and Import postfixes configure each
 * station as it appears. Other prefixes take over the need, search, add, take and belt-pick logic
 * once a station has more than five or six slots. In multiplayer, packet hooks first size client
 * stations to the host's slot count and repair them afterwards.
 */
using BepInEx.Configuration;
using HarmonyLib;
using static SolvaRio.MultiplayerProtocol;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace SolvaRio {
    internal static class StationSettings {
        /// <summary>
        /// These entries are only the defaults offered for new games; live behaviour reads
        /// StationPolicy.Current through the properties below.
        /// </summary>
        internal static ConfigEntry<int> PlanetSlots, StarSlots, DroneLimit, VesselLimit;
        internal static ConfigEntry<float> PlanetFactor, StarFactor;
        internal static StackSnapshot Host;
        /// <summary>
        /// A draftP of -1 means the drafts have not been loaded yet; Draw copies the config values
        /// into them on its first call.
        /// </summary>
        private static int draftP = -1, draftS, draftD, draftV;
        private static float draftA, draftB;
        /// <summary>
        /// Accepts 0–12 slots per station type and factors from 1 to 10; for example, Valid(13, 0,
        /// 1, 1) is false.
        /// </summary>
        internal static bool Valid(int p, int s, float a, float b) => p >= 0 && p <= 12 && s >= 0 && s <= 12 && !float.IsNaN(a) && !float.IsNaN(b) && a >= 1f && a <= 10f && b >= 1f && b <= 10f;
        /// <summary>
        /// With no policy yet, these fall back to 0 slots (native count), factor 1 and 0 vehicles
        /// (native limit).
        /// </summary>
        internal static int PSlots => StationPolicy.Current?.PlanetSlots ?? 0;
        internal static int SSlots => StationPolicy.Current?.StarSlots ?? 0;
        internal static float PFactor => StationPolicy.Current?.PlanetFactor ?? 1f;
        internal static float SFactor => StationPolicy.Current?.StarFactor ?? 1f;
        internal static int Drones => StationPolicy.Current?.Drones ?? 0;
        internal static int Vessels => StationPolicy.Current?.Vessels ?? 0;
        /// <summary>
        /// The "R" format and invariant culture keep the factor text the same in every locale, e.g.
        /// "0/0/6/8/2.5/1".
        /// </summary>
        internal static string Key => Drones + "/" + Vessels + "/" + PSlots + "/" + SSlots + "/" + PFactor.ToString("R", CultureInfo.InvariantCulture) + "/" + SFactor.ToString("R", CultureInfo.InvariantCulture);
        /// <summary>
        /// Holds a descriptor's original values, captured before Descriptors overwrites them, so
        /// RestoreDescriptors can put them back.
        /// </summary>
        private sealed class Baseline { internal int slots, capacity, drones, ships; }
        private static readonly Dictionary<PrefabDesc, Baseline> Bases = new Dictionary<PrefabDesc, Baseline>();
        /// <summary>
        /// Tracks the capacity last written to a station and whether it came from a save; the weak
        /// table drops an entry together with its station.
        /// </summary>
        private sealed class State { internal int capacity; internal bool imported; }
        private static readonly ConditionalWeakTable<StationComponent, State> States = new ConditionalWeakTable<StationComponent, State>();
        private static readonly object Gate = new object();
        /// <summary>
        /// Starting at -1 makes the first Tick see a change and run Apply.
        /// </summary>
        private static int oldLocal = -1, oldRemote = -1;
        /// <summary>
        /// Names of packet processors already patched, so the once-per-second retry in Tick never
        /// patches one twice.
        /// </summary>
        private static readonly HashSet<string> PacketHooks = new HashSet<string>();
        private static GameData world;
        private static float nextHook;

        internal static void Install(Harmony h, ConfigFile c) {
            PlanetSlots = c.Bind("Logistics", "PlanetaryProductSlots", 0, new ConfigDescription("New games only: 0 native; otherwise 1-12 product types. Existing saves keep their own configuration.", new AcceptableValueRange<int>(0, 12)));
            StarSlots = c.Bind("Logistics", "InterstellarProductSlots", 0, new ConfigDescription("New games only: 0 native; otherwise 1-12 product types.", new AcceptableValueRange<int>(0, 12)));
            PlanetFactor = c.Bind("Logistics", "PlanetaryCapacityMultiplier", 1f, new ConfigDescription("Multiply capacity per product, including researched storage.", new AcceptableValueRange<float>(1f, 10f)));
            StarFactor = c.Bind("Logistics", "InterstellarCapacityMultiplier", 1f, new ConfigDescription("Multiply capacity per product, including researched storage.", new AcceptableValueRange<float>(1f, 10f)));
            DroneLimit = c.Bind("Logistics", "InterstellarDroneLimit", 0, new ConfigDescription("0 native; maximum installed local drones in NEW games. Existing saves keep their configuration. Does not grant units.", new AcceptableValueRange<int>(0, 300)));
            VesselLimit = c.Bind("Logistics", "InterstellarVesselLimit", 0, new ConfigDescription("0 native; maximum installed vessels in NEW games. Existing saves keep their configuration.", new AcceptableValueRange<int>(0, 30)));
            // Init and Import postfixes run Configure on each new or loaded station.
            h.Patch(AccessTools.Method(typeof(StationComponent), "Init"), postfix: new HarmonyMethod(typeof(StationSettings), nameof(Created)));
            h.Patch(AccessTools.Method(typeof(StationComponent), "Import"), postfix: new HarmonyMethod(typeof(StationSettings), nameof(Imported)));
            // Needs returns false for stations with more than five slots, which skips the original
            // method.
            h.Patch(AccessTools.Method(typeof(StationComponent), "UpdateNeeds"), new HarmonyMethod(typeof(StationSettings), nameof(Needs)));
            // The finalizer runs even if the original throws, so the marker that BeltGate puts
            // into needs[0] is always undone.
            h.Patch(AccessTools.Method(typeof(StationComponent), "UpdateInputSlots"), new HarmonyMethod(typeof(StationSettings), nameof(BeltGate)), finalizer: new HarmonyMethod(typeof(StationSettings), nameof(BeltDone)));
            // One prefix serves all four lookups; Find reads __originalMethod's name to tell local
            // from remote and supply from demand.
            foreach (string f in new[] { "HasLocalSupply", "HasLocalDemand", "HasRemoteSupply", "HasRemoteDemand" })
                h.Patch(AccessTools.Method(typeof(StationComponent), f), new HarmonyMethod(typeof(StationSettings), nameof(Find)));
            h.Patch(AccessTools.Method(typeof(StationComponent), "AddItem"), new HarmonyMethod(typeof(StationSettings), nameof(Add)));
            // Single throws unless exactly one four-parameter TakeItem overload exists, so Install
            // fails loudly rather than patching the wrong one.
            var take = typeof(StationComponent).GetMethods().Single(m => m.Name == "TakeItem" && m.GetParameters().Length == 4);
            h.Patch(take, new HarmonyMethod(typeof(StationSettings), nameof(TakeNeeds)));
            var pick = typeof(CargoPath).GetMethods().Single(m => m.Name == "TryPickItemAtRear" && m.GetParameters().Length == 4 && m.GetParameters()[0].ParameterType == typeof(int[]));
            h.Patch(pick, new HarmonyMethod(typeof(StationSettings), nameof(Pick)));
            h.Patch(AccessTools.Method(typeof(UIStationWindow), "_OnCreate"), postfix: new HarmonyMethod(typeof(StationSettings), nameof(WindowCreate)));
            h.Patch(AccessTools.Method(typeof(UIStationWindow), "OnStationIdChange"), postfix: new HarmonyMethod(typeof(StationSettings), nameof(WindowFit)));
        }

        /// <summary>
        /// The processor types are looked up by name in every loaded assembly; a missing type is
        /// simply skipped and tried again from Tick.
        /// </summary>
        internal static void InstallNebula(Harmony h) {
            string[] names = { "NebulaNetwork.PacketProcessors.Logistics.StationUIInitialSyncProcessor", "NebulaNetwork.PacketProcessors.Logistics.ILSArriveStarPlanetResponseProcessor" };
            for (int i = 0; i < names.Length; i++) {
                string name = names[i];
                if (PacketHooks.Contains(name)) continue;
                Type t = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name, false)).FirstOrDefault(a => a != null);
                var method = t == null ? null : AccessTools.Method(t, "ProcessPacket");
                // PreparePacket resizes stations before the processor runs, and RepairGlobal fixes
                // the array sizes after it.
                if (method != null) { h.Patch(method, new HarmonyMethod(typeof(StationSettings), nameof(PreparePacket)), new HarmonyMethod(typeof(StationSettings), nameof(RepairGlobal))); PacketHooks.Add(name); }
            }
        }

        /// <summary>
        /// Reads a public property first and falls back to a field of that name; it returns null if
        /// neither exists or the property holds null.
        /// </summary>
        private static object PacketValue(object packet, string name) {
            Type t = packet.GetType(); var p = t.GetProperty(name); object v = p != null ? p.GetValue(packet, null) : null;
            if (v == null) { var f = t.GetField(name); if (f != null) v = f.GetValue(packet); }
            return v;
        }

        /// <summary>
        /// Brings a client station to the host's slot count n (1–12). Shrinking throws instead if a
        /// dropped slot holds anything or any vehicle is at work.
        /// </summary>
        private static void AuthoritativeSize(StationComponent s, int n) {
            if (s == null || n < 1 || n > 12) return;
            if (s.storage != null && s.storage.Length > n && (s.workDroneCount > 0 || s.workShipCount > 0 || s.storage.Skip(n).Any(x => x.itemId != 0 || x.count != 0 || x.inc != 0 || x.localOrder != 0 || x.remoteOrder != 0))) throw new InvalidOperationException("Station synchronization would discard occupied slots");
            // Repair runs whether or not the resize happened, because it is outside the if.
            if (s.storage == null || s.storage.Length != n) Array.Resize(ref s.storage, n); Repair(s);
        }

        /// <summary>
        /// Runs on clients only and handles two packet shapes. An ItemId array plus PlanetId and
        /// StationId picks a station from that planet's pool. Otherwise paired StationGId and
        /// StorageLength arrays pick from the galactic pool, up to the shorter array.
        /// </summary>
        private static void PreparePacket(object __0) {
            if (!UtilitiesPlugin.IsClient() || __0 == null) return;
            int[] n = PacketValue(__0, "ItemId") as int[];
            object pId = PacketValue(__0, "PlanetId"), sId = PacketValue(__0, "StationId");
            // Index 0 and out-of-range station ids are ignored; the return stops the galactic
            // branch from also running.
            if (n != null && pId is int p && sId is int s) { StationComponent[] pool = GameMain.galaxy?.PlanetById(p)?.factory?.transport?.stationPool; if (pool != null && s > 0 && s < pool.Length) AuthoritativeSize(pool[s], n.Length); return; }
            int[] gids = PacketValue(__0, "StationGId") as int[], lens = PacketValue(__0, "StorageLength") as int[];
            StationComponent[] pools = GameMain.data?.galacticTransport?.stationPool;
            if (gids != null && lens != null && pools != null) for (int i = 0; i < Math.Min(gids.Length, lens.Length); i++)
            if (gids[i] > 0 && gids[i] < pools.Length) AuthoritativeSize(pools[gids[i]], lens[i]);
        }

        /// <summary>
        /// The stellar flag selects item 2104, otherwise 2103, and returns that item's prefab
        /// descriptor, or null if missing.
        /// </summary>
        private static PrefabDesc Descriptor(bool stellar) => LDB.items.Select(stellar ? 2104 : 2103)?.prefabDesc;
        /// <summary>
        /// The cache is filled before Descriptors writes to a descriptor, so the stored values are
        /// always the untouched originals.
        /// </summary>
        private static Baseline Base(bool stellar) {
            PrefabDesc d = Descriptor(stellar); if (d == null) return null;
            if (!Bases.TryGetValue(d, out Baseline b)) Bases[d] = b = new Baseline { slots = d.stationMaxItemKinds, capacity = d.stationMaxItemCount, drones = d.stationMaxDroneCount, ships = d.stationMaxShipCount };
            return b;
        }
        private static int Extra(bool stellar) => stellar ? GameMain.history?.remoteStationExtraStorage ?? 0 : GameMain.history?.localStationExtraStorage ?? 0;
        /// <summary>
        /// A configured 0 means native: the baseline slot count, or 5 stellar / 3 planetary when
        /// there is no descriptor.
        /// </summary>
        internal static int TargetSlots(bool stellar) { var b = Base(stellar); int s = stellar ? SSlots : PSlots; return s == 0 ? b?.slots ?? (stellar ? 5 : 3) : s; }
        /// <summary>
        /// Scales baseline plus research bonus by the factor and caps it. For example, base 10000,
        /// bonus 2000 and factor 2.5 give 30000.
        /// </summary>
        internal static int Capacity(bool stellar) { var b = Base(stellar); return (int)Math.Min(536870911, Math.Round(((b?.capacity ?? 10000) + Extra(stellar)) * (double)(stellar ? SFactor : PFactor))); }
        /// <summary>
        /// The descriptor gets the scaled total minus the current bonus; for base 10000, bonus 2000
        /// and factor 2 that is 24000 − 2000 = 22000. Drone and ship limits are only written for
        /// the stellar descriptor.
        /// </summary>
        private static void Descriptors() { foreach (bool st in new[] { false, true }) { var b = Base(st); var d = Descriptor(st); if (d == null) continue; d.stationMaxItemKinds = TargetSlots(st); d.stationMaxItemCount = Capacity(st) - Extra(st); if (st) { d.stationMaxDroneCount = Drones == 0 ? b.drones : Drones; d.stationMaxShipCount = Vessels == 0 ? b.ships : Vessels; } } }
        internal static void RestoreDescriptors() { foreach (var kv in Bases) { kv.Key.stationMaxItemKinds = kv.Value.slots; kv.Key.stationMaxItemCount = kv.Value.capacity; kv.Key.stationMaxDroneCount = kv.Value.drones; kv.Key.stationMaxShipCount = kv.Value.ships; } }
        /// <summary>
        /// Does nothing until a policy exists and item data is loaded, and nothing in the menu
        /// demo.
        /// </summary>
        internal static void Apply() {
            if (!StationPolicy.Ready || DSPGame.IsMenuDemo || LDB.items?.dataArray == null) return;
            lock (Gate) {
                Descriptors();
                var fs = GameMain.data?.factories; if (fs != null) foreach (var f in fs) { var pool = f?.transport?.stationPool; if (pool == null) continue; foreach (var s in pool) Configure(s); }
                RepairGlobal();
                // Re-invokes OnStationIdChange on an open station window so it redraws with the
                // new slots; that also runs the WindowFit postfix.
                var w = UIRoot.instance?.uiGame?.stationWindow; if (w != null && w.active && w.stationId > 0) typeof(UIStationWindow).GetMethod("OnStationIdChange", AccessTools.all)?.Invoke(w, null);
            }
        }
        /// <summary>
        /// While multiplayer networking is ready, Tick retries the packet hooks once per unscaled
        /// second. Apply runs only when the GameData instance or either storage bonus differs from
        /// the last seen value.
        /// </summary>
        internal static void Tick() { if (UtilitiesPlugin.IsMultiplayer() && UtilitiesPlugin.NetworkReady && Time.unscaledTime >= nextHook) { nextHook = Time.unscaledTime + 1f; InstallNebula(UtilitiesPlugin.Patches); } int l = GameMain.history?.localStationExtraStorage ?? 0, r = GameMain.history?.remoteStationExtraStorage ?? 0; if (world != GameMain.data || l != oldLocal || r != oldRemote) { world = GameMain.data; oldLocal = l; oldRemote = r; if (world != null) Apply(); } }

        private static void Created(StationComponent __instance) { lock (Gate) Configure(__instance); }
        /// <summary>
        /// The imported flag is set before Configure, so a loaded station keeps its saved slot
        /// count.
        /// </summary>
        private static void Imported(StationComponent __instance) { States.GetOrCreateValue(__instance).imported = true; lock (Gate) Configure(__instance); }
        /// <summary>
        /// Configure skips collectors and empty storage. It resizes slots to the target, sets each
        /// slot's max to the target capacity, and grows stellar fleet arrays.
        /// </summary>
        internal static void Configure(StationComponent s) {
            if (!StationPolicy.Ready || DSPGame.IsMenuDemo || s == null || s.storage == null || s.storage.Length == 0 || s.isCollector || s.isVeinCollector) return;
            if (s.isStellar) Fleet(s);
            // baseCap is the unscaled capacity the game would use, baseline plus research bonus.
            int target = TargetSlots(s.isStellar), old = s.storage.Length, baseCap = (Base(s.isStellar)?.capacity ?? 10000) + Extra(s.isStellar), targetCapacity = Capacity(s.isStellar);
            // oldTarget is the capacity this code last applied, or the unscaled capacity on a
            // first visit.
            State st = States.GetOrCreateValue(s); int oldTarget = st.capacity > 0 ? st.capacity : baseCap;
            // Shrinking is cancelled, keeping the old length, if any vehicle is working or any
            // dropped slot holds an item, count, proliferator amount or order.
            if (st.imported) target = old; if (target < old) {
                bool busy = s.workDroneCount > 0 || s.workShipCount > 0;
                for (int i = target; i < old; i++) if (busy || s.storage[i].itemId != 0 || s.storage[i].count != 0 || s.storage[i].inc != 0 || s.storage[i].localOrder != 0 || s.storage[i].remoteOrder != 0) { target = old; break; }
            }
            // The pair tables and counts are cleared together with the resize rather than left
            // sized for the old slot layout.
            if (target != old) { Array.Resize(ref s.storage, target); Array.Resize(ref s.priorityLocks, target); s.localPairs = null; s.remotePairs = null; s.localPairCount = 0; s.remotePairOffsets = null; }
            for (int i = 0; i < s.storage.Length; i++) {
                // Example: with oldTarget 10000 and targetCapacity 20000, a slot at 10000 goes to 20000
                // and a slot at 4000 stays. If targetCapacity falls to 8000, a 9000 slot is cut to 8000.
                // Loaded stations are only ever raised, and only after a capacity has been applied
                // to them.
                if (st.imported) { if (st.capacity > 0 && targetCapacity > oldTarget && s.storage[i].max == oldTarget) s.storage[i].max = targetCapacity; }
                else if (i >= old || s.storage[i].max == oldTarget) s.storage[i].max = targetCapacity;
                else s.storage[i].max = Math.Min(s.storage[i].max, targetCapacity);
            }
            // Repair comes before Needs because Needs writes up to needs[storage.Length].
            st.capacity = targetCapacity; Repair(s); if (s.storage.Length > 5) Needs(s);
        }
        /// <summary>
        /// Only grows each array to the requested size and never shrinks one; arrays that are null
        /// stay null.
        /// </summary>
        internal static void GrowFleet(StationComponent s, int drones, int ships) {
            if (s.workDroneDatas != null && s.workDroneDatas.Length < drones) Array.Resize(ref s.workDroneDatas, drones);
            if (s.workDroneOrders != null && s.workDroneOrders.Length < drones) Array.Resize(ref s.workDroneOrders, drones);
            if (s.workShipDatas != null && s.workShipDatas.Length < ships) Array.Resize(ref s.workShipDatas, ships);
            if (s.workShipOrders != null && s.workShipOrders.Length < ships) Array.Resize(ref s.workShipOrders, ships);
            if (s.shipRenderers != null && s.shipRenderers.Length < ships) Array.Resize(ref s.shipRenderers, ships);
            if (s.shipUIRenderers != null && s.shipUIRenderers.Length < ships) Array.Resize(ref s.shipUIRenderers, ships);
        }
        private static void Fleet(StationComponent s) {
            // The native limits fall back to 100 drones and 10 ships when there is no descriptor.
            var b = Base(true); int drones = Drones == 0 ? b?.drones ?? 100 : Drones, ships = Vessels == 0 ? b?.ships ?? 10 : Vessels; GrowFleet(s, drones, ships);
            // Only berths beyond the existing ones get positions; for example, going from 10 to 12
            // ships fills indexes 10 and 11.
            int old = s.shipDiskPos?.Length ?? 0; if (old >= ships) return; Array.Resize(ref s.shipDiskPos, ships); Array.Resize(ref s.shipDiskRot, ships);
            // New berths sit 11.5 units from the dock, turned by 360/ships degrees per index: 30°
            // steps for 12 ships.
            for (int i = old; i < ships; i++) { var r = Quaternion.Euler(0f, 360f / ships * i, 0f); s.shipDiskPos[i] = s.shipDockPos + s.shipDockRot * (r * new Vector3(0, 0, 11.5f)); s.shipDiskRot[i] = s.shipDockRot * r; }
        }
        /// <summary>
        /// Grows arrays to fit n slots and never shrinks them: priorityLocks to n,
        /// remotePairProcesses to n+1 (at least 6), and needs to n+1 once there are more than five
        /// slots.
        /// </summary>
        private static void Repair(StationComponent s) { if (s?.storage == null) return; int n = s.storage.Length; if (s.priorityLocks == null || s.priorityLocks.Length < n) Array.Resize(ref s.priorityLocks, n); if (s.remotePairProcesses == null || s.remotePairProcesses.Length < n + 1) Array.Resize(ref s.remotePairProcesses, Math.Max(6, n + 1)); if (n > 5 && (s.needs == null || s.needs.Length < n + 1)) Array.Resize(ref s.needs, n + 1); }
        /// <summary>
        /// Also runs as the packet postfix, putting each station's arrays back to fitting sizes
        /// after the host's data is applied.
        /// </summary>
        private static void RepairGlobal() { var pool = GameMain.data?.galacticTransport?.stationPool; if (pool != null) foreach (var s in pool) if (s?.storage != null) { Repair(s); if (s.isStellar && !s.isCollector && !s.isVeinCollector) Fleet(s); } }

        /// <summary>
        /// For stations with more than five slots, each slot's need is its item id while count &lt;
        /// max, otherwise 0. The extra last entry holds 1210 for a stellar station with room for
        /// warpers.
        /// </summary>
        internal static bool Needs(StationComponent __instance) {
            var s = __instance; if (s.storage == null || s.storage.Length <= 5) return true;
            lock (s.storage) { Repair(s); Array.Clear(s.needs, 0, s.needs.Length); for (int i = 0; i < s.storage.Length; i++) s.needs[i] = s.storage[i].count < s.storage[i].max ? s.storage[i].itemId : 0; s.needs[s.storage.Length] = s.isStellar && s.warperCount < s.warperMaxCount ? 1210 : 0; }
            return false;
        }
        /// <summary>
        /// If the first six needs are all zero but a later slot has a need, needs[0] is set to -1
        /// while the original runs. __state records this so BeltDone clears it.
        /// </summary>
        private static void BeltGate(StationComponent __instance, out bool __state) { var n = __instance.needs; __state = n != null && n.Length > 6 && n.Take(6).All(x => x == 0) && n.Skip(6).Any(x => x > 0); if (__state) n[0] = -1; }
        /// <summary>
        /// Resets needs[0] only if it still holds the marker, and returns the exception so it
        /// propagates.
        /// </summary>
        private static Exception BeltDone(StationComponent __instance, bool __state, Exception __exception) { if (__state && __instance.needs != null && __instance.needs[0] == -1) __instance.needs[0] = 0; return __exception; }
        /// <summary>
        /// Pick calls TryPickItemAtRear itself; this per-thread flag lets that inner call reach the
        /// original instead of looping back into the prefix.
        /// </summary>
        [ThreadStatic] private static bool picking;
        /// <summary>
        /// Filters longer than 6 are tried in windows of six, and the last window is padded with
        /// zeros. For a 12-entry filter, a hit at index 2 of the second window reports index 8.
        /// With no hit, the index is -1 and the result 0.
        /// </summary>
        internal static bool Pick(CargoPath __instance, int[] __0, ref int __1, ref byte __2, ref byte __3, ref int __result) {
            if (picking || __0 == null || __0.Length <= 6) return true; __result = 0; __1 = -1; __3 = __2 = 0;
            try { picking = true; for (int off = 0; off < __0.Length; off += 6) { var v = new int[6]; Array.Copy(__0, off, v, 0, Math.Min(6, __0.Length - off)); int c = __instance.TryPickItemAtRear(v, out int i, out byte b, out byte a); if (i >= 0) { __result = c; __1 = off + i; __2 = b; __3 = a; break; } } }
            finally { picking = false; }
            return false;
        }
        /// <summary>
        /// Above six slots, returns the first slot with the item and the matching local or remote
        /// logic. Demand needs free space (max − count) of at least __1, supply needs count ≥ __1;
        /// otherwise the result is -1.
        /// </summary>
        internal static bool Find(StationComponent __instance, int __0, int __1, ref int __result, MethodBase __originalMethod) {
            var s = __instance; if (s.storage == null || s.storage.Length <= 6) return true; bool remote = __originalMethod.Name.Contains("Remote"), demand = __originalMethod.Name.Contains("Demand"); __result = -1; for (int i = 0; i < s.storage.Length; i++) { var x = s.storage[i]; if (x.itemId == __0 && (remote ? x.remoteLogic : x.localLogic) == (demand ? ELogisticStorage.Demand : ELogisticStorage.Supply) && (demand ? x.max - x.count : x.count) >= __1) { __result = i; break; } } return false;
        }
        /// <summary>
        /// Above six slots, the whole count and inc go to the first slot holding the item, without
        /// checking max. The result is 0 when no slot matches or the item id is ≤ 0.
        /// </summary>
        internal static bool Add(StationComponent __instance, int __0, int __1, int __2, ref int __result) {
            var s = __instance; if (s.storage == null || s.storage.Length <= 6) return true; __result = 0; if (__0 <= 0) return false; lock (s.storage) for (int i = 0; i < s.storage.Length; i++) if (s.storage[i].itemId == __0) { s.storage[i].count += __1; s.storage[i].inc += __2; __result = __1; break; } return false;
        }
        /// <summary>
        /// When the needs array is longer than six and contains the requested item, the original
        /// receives null in its place.
        /// </summary>
        private static void TakeNeeds(ref int __0, ref int[] __2) { if (__2 != null && __2.Length > 6 && __2.Contains(__0)) __2 = null; }

        /// <summary>
        /// Extends the storage row list to 12 by cloning the row prefab under the same parent. Row
        /// i sits at y = −90 − 76·i, so row 6 is at −546.
        /// </summary>
        private static void WindowCreate(UIStationWindow __instance) {
            var f = AccessTools.Field(typeof(UIStationWindow), "storageUIs"); UIStationStorage[] v = (UIStationStorage[])f.GetValue(__instance); int old = v.Length; if (old >= 12) return; Array.Resize(ref v, 12);
            for (int i = old; i < 12; i++) { var u = UnityEngine.Object.Instantiate(__instance.storageUIPrefab, __instance.storageUIPrefab.transform.parent); (u.transform as RectTransform).anchoredPosition = new Vector2(40f, -90 - 76 * i); u.stationWindow = __instance; u._Create(); v[i] = u; }
            f.SetValue(__instance, v);
        }
        private sealed class WindowState { internal Vector3 scale; }
        private static readonly ConditionalWeakTable<UIStationWindow, WindowState> Windows = new ConditionalWeakTable<UIStationWindow, WindowState>();
        /// <summary>
        /// The window's first scale is kept per window. Each call rescales it by (parent height −
        /// 36) / window height, limited to 0.3–1; a 900 parent and 1200 window give 0.72.
        /// </summary>
        private static void WindowFit(UIStationWindow __instance) { if (__instance.windowTrans == null) return; if (!Windows.TryGetValue(__instance, out WindowState state)) { state = new WindowState { scale = __instance.windowTrans.localScale }; Windows.Add(__instance, state); } RectTransform parent = __instance.windowTrans.parent as RectTransform; float h = parent == null ? Screen.height : parent.rect.height; float f = Math.Min(1f, Math.Max(.3f, (h - 36f) / Math.Max(1f, __instance.windowTrans.rect.height))); __instance.windowTrans.localScale = state.scale * f; }

        /// <summary>
        /// When the policy can't be edited, the sliders show the game's fixed values and any
        /// changes are dropped. Otherwise they edit the drafts, and the button writes those to the
        /// config file.
        /// </summary>
        internal static void Draw() {
            bool editable = StationPolicy.Editable;
            GUI.enabled = editable;
            GUILayout.Label(SyteTo.L10n.Text("LOGISTICS · global per station type"));
            GUILayout.Label(SyteTo.L10n.Text(editable ? "Settings for NEW games only. Existing games keep their saved configuration." : "Station settings are fixed for this game. Existing products and vehicles are preserved."));
            if (!editable && StationPolicy.Current?.Legacy == true) GUILayout.Label(SyteTo.L10n.Text("Legacy save: existing stations keep their individual slots and limits."));
            if (draftP < 0) { draftP = PlanetSlots.Value; draftS = StarSlots.Value; draftA = PlanetFactor.Value; draftB = StarFactor.Value; draftD = DroneLimit.Value; draftV = VesselLimit.Value; }
            int p = editable ? draftP : PSlots, s = editable ? draftS : SSlots, d = editable ? draftD : Drones, v = editable ? draftV : Vessels;
            float a = editable ? draftA : PFactor, b = editable ? draftB : SFactor;
            GUILayout.Label(SyteTo.L10n.Text("Planetary product slots") + ": " + p); p = Mathf.RoundToInt(GUILayout.HorizontalSlider(p, 0f, 12f));
            GUILayout.Label(SyteTo.L10n.Text("Interstellar product slots") + ": " + s); s = Mathf.RoundToInt(GUILayout.HorizontalSlider(s, 0f, 12f));
            // Factors snap to quarter steps: 2.37 becomes round(9.48) / 4 = 2.25.
            GUILayout.Label(SyteTo.L10n.Text("Planetary capacity") + ": ×" + a.ToString("0.00")); a = Mathf.Round(GUILayout.HorizontalSlider(a, 1f, 10f) * 4f) / 4f;
            GUILayout.Label(SyteTo.L10n.Text("Interstellar capacity") + ": ×" + b.ToString("0.00")); b = Mathf.Round(GUILayout.HorizontalSlider(b, 1f, 10f) * 4f) / 4f;
            GUILayout.Label(SyteTo.L10n.Text("Interstellar drones (0 = native)") + ": " + d); d = Mathf.RoundToInt(GUILayout.HorizontalSlider(d, 0f, 300f));
            GUILayout.Label(SyteTo.L10n.Text("Interstellar vessels (0 = native)") + ": " + v); v = Mathf.RoundToInt(GUILayout.HorizontalSlider(v, 0f, 30f));
            if (editable) { draftD = d; draftV = v; draftP = p; draftS = s; draftA = a; draftB = b; }
            if (GUILayout.Button(SyteTo.L10n.Text("Save defaults for new games")) && editable) { DroneLimit.Value = draftD; VesselLimit.Value = draftV; PlanetSlots.Value = draftP; StarSlots.Value = draftS; PlanetFactor.Value = draftA; StarFactor.Value = draftB; UtilitiesPlugin.Instance.Config.Save(); }
            // Re-enables GUI input so controls drawn after this section are not left disabled.
            GUI.enabled = true;
        }
    }
}
