/*
 * Groups the prebuilds that patched build tools create into per-factory, per-owner batches, and
 * dismantles the newest batch step by step when asked. Begin opens a batch, Added fills it and
 * Finish pushes it onto a capped history stack. Completed links a pending entry to the entity that
 * replaces it. Serial tokens stamped on added prebuilds and entities let StillPending and ObjectId
 * reject slots that were freed and reused. Undo jobs work through entries in reverse order across
 * ticks under a per-tick budget, and Gate guards all shared state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using SyteTo;
using UnityEngine;

namespace SolvaRio;

internal static class UndoConstruction
{
    /// <summary>
    /// Holds the prebuild Id and Token, and later the EntityId and EntityToken once the object is
    /// built, plus the prototype and position used to confirm that a slot still holds the same
    /// object.
    /// </summary>
    internal sealed class Entry { internal PlanetFactory Factory; internal int Id, EntityId; internal long Token, EntityToken; internal short Proto; internal Vector3 Position; }
    private sealed class Batch { internal int Owner; internal PlanetFactory Factory; internal List<Entry> Entries = new(); }
    /// <summary>
    /// Index walks Entries from the last to the first. Removed, Skipped and Failed feed the final
    /// message, and Retry collects entries to push back as a batch.
    /// </summary>
    private sealed class Job { internal PlanetFactory Factory; internal int Owner, Index, Removed, Skipped, Failed; internal Batch Batch; internal Func<PlanetFactory, int, bool> Dismantle; internal Func<bool> Valid; internal Action<string> Done; internal List<Entry> Retry = new(); }
    /// <summary>
    /// Maps a prebuild id to the serial it got when added, so an entry whose slot was removed or
    /// reused fails the token check.
    /// </summary>
    private static readonly Dictionary<PlanetFactory, Dictionary<int, long>> Versions = new();
    private static readonly Dictionary<PlanetFactory, Dictionary<int, long>> EntityVersions = new();
    private static readonly Dictionary<PlanetFactory, Dictionary<int, Entry>> Pending = new();
    private static readonly Dictionary<PlanetFactory, Dictionary<int, Stack<Batch>>> History = new();
    private static readonly object Gate = new();
    private static readonly List<Job> Jobs = new();
    private static bool requested;
    private static Batch current;
    private static int depth;
    private static long serial;
    private static GameData world;
    private static ConfigEntry<KeyboardShortcut> key;

    internal static void Request() { requested = true; }
    internal static void Install(Harmony h, ConfigFile config)
    {
        key = config.Bind("Construction", "UndoKey", new KeyboardShortcut(KeyCode.Z, KeyCode.LeftControl), "Undo the latest locally placed batch, pending or built. History lasts this session. In multiplayer, the host validates your own placements and uses Nebula native dismantling/refunds.");
        // Patches every BuildTool subclass that declares its own parameterless CreatePrebuilds.
        // The finalizer also runs when the method throws, which keeps depth balanced.
        foreach (var t in typeof(BuildTool).Assembly.GetTypes().Where(t => typeof(BuildTool).IsAssignableFrom(t)))
            foreach (var m in t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly).Where(m => m.Name == "CreatePrebuilds" && m.GetParameters().Length == 0))
                h.Patch(m, prefix: new(typeof(UndoConstruction), nameof(Begin)), finalizer: new(typeof(UndoConstruction), nameof(Finish)));
        h.Patch(AccessTools.Method(typeof(PlanetFactory), nameof(PlanetFactory.AddPrebuildData)), postfix: new(typeof(UndoConstruction), nameof(Added)));
        h.Patch(AccessTools.Method(typeof(PlanetFactory), nameof(PlanetFactory.RemovePrebuildWithComponents)), prefix: new(typeof(UndoConstruction), nameof(Removed)));
        h.Patch(AccessTools.Method(typeof(PlanetFactory), nameof(PlanetFactory.AddEntityData)), postfix: new(typeof(UndoConstruction), nameof(EntityAdded)));
        h.Patch(AccessTools.Method(typeof(PlanetFactory), nameof(PlanetFactory.AddEntityDataWithComponents)), postfix: new(typeof(UndoConstruction), nameof(Completed)));
        h.Patch(AccessTools.Method(typeof(PlanetFactory), nameof(PlanetFactory.RemoveEntityWithComponents)), prefix: new(typeof(UndoConstruction), nameof(EntityRemoved)));
        h.Patch(AccessTools.Method(typeof(PlanetFactory), nameof(PlanetFactory.UpgradeEntityWithComponents)), prefix: new(typeof(UndoConstruction), nameof(EntityRemoved)));
    }
    private static void Begin(BuildTool __instance, out bool __state)
    { lock (Gate) { int c = NebulaBridge.CaptureOwner(); __state = UtilitiesPlugin.Ready && c >= 0 && __instance.factory != null; if (__state && depth++ == 0) current = new Batch { Factory = __instance.factory, Owner = c }; } }
    private static Exception Finish(Exception __exception, bool __state)
    { lock (Gate) { if (!__state) return __exception; if (--depth == 0) { if (current != null && current.Entries.Count > 0) Push(current); current = null; } return __exception; } }
    private static Stack<Batch> StackFor(PlanetFactory factory, int owner, bool create)
    {
        if (!History.TryGetValue(factory, out var byOwner)) { if (!create) return null; History[factory] = byOwner = new(); }
        if (!byOwner.TryGetValue(owner, out var stack) && create) byOwner[owner] = stack = new(); return stack;
    }
    private static void Push(Batch batch)
    {
        var stack = StackFor(batch.Factory, batch.Owner, true);
        // Caps history at 20 batches. Stack enumerates newest first, so Take(19) keeps the 19
        // newest and Reverse re-pushes them oldest first to keep their order. The dropped batches
        // lose their pending entries. With 20 stored, one is dropped and the new push makes 20
        // again.
        if (stack.Count >= 20)
        {
            var keep = stack.Take(19).Reverse().ToArray();
            foreach (var old in stack.Skip(19).ToArray()) foreach (var entry in old.Entries) Forget(entry);
            stack.Clear(); foreach (var value in keep) stack.Push(value);
        }
        stack.Push(batch);
    }
    internal static void ForgetOwner(int owner)
    { lock (Gate) { Jobs.RemoveAll(j => j.Owner == owner); foreach (var byOwner in History.Values) if (byOwner.TryGetValue(owner, out var stack)) { foreach (var batch in stack) foreach (var entry in batch.Entries) Forget(entry); byOwner.Remove(owner); } } }
    internal static void Reset() { lock (Gate) { Jobs.Clear(); History.Clear(); Versions.Clear(); EntityVersions.Clear(); Pending.Clear(); current = null; depth = 0; world = GameMain.data; } }
    private static Dictionary<int, long> Tokens(PlanetFactory f) => Versions.TryGetValue(f, out var v) ? v : Versions[f] = new();
    private static Dictionary<int, long> EntityTokens(PlanetFactory f) => EntityVersions.TryGetValue(f, out var v) ? v : EntityVersions[f] = new();
    private static Dictionary<int, Entry> PendingEntries(PlanetFactory f) => Pending.TryGetValue(f, out var v) ? v : Pending[f] = new();
    /// <summary>
    /// Removes the pending record only if it is this same Entry, so a newer entry for a reused id
    /// survives.
    /// </summary>
    private static void Forget(Entry e) { if (Pending.TryGetValue(e.Factory, out var entries) && entries.TryGetValue(e.Id, out var existing) && ReferenceEquals(e, existing)) entries.Remove(e.Id); }
    private static void Added(PlanetFactory __instance, int __result)
    { lock (Gate) {
        if (__result <= 0 || UtilitiesPlugin.IsClient()) return;
        // Every added prebuild gets a fresh serial, even outside a batch, so an older entry for a
        // reused id no longer matches.
        Tokens(__instance)[__result] = ++serial;
        PendingEntries(__instance).Remove(__result);
        if (depth == 0 || current == null || !ReferenceEquals(current.Factory, __instance) || __result >= __instance.prebuildPool.Length) return;
        var data = __instance.prebuildPool[__result];
        var e = new Entry { Factory = __instance, Id = __result, Token = serial, Proto = data.protoId, Position = data.pos };
        current.Entries.Add(e); PendingEntries(__instance)[__result] = e;
    } }
    private static void Removed(PlanetFactory __instance, int __0)
    { lock (Gate) { if (Versions.TryGetValue(__instance, out var tokens)) tokens.Remove(Math.Abs(__0)); if (Pending.TryGetValue(__instance, out var entries)) entries.Remove(Math.Abs(__0)); } }
    private static void EntityAdded(PlanetFactory __instance, int __result) { lock (Gate) { if (__result > 0 && !UtilitiesPlugin.IsClient()) EntityTokens(__instance)[__result] = ++serial; } }
    private static void EntityRemoved(PlanetFactory __instance, int __0) { lock (Gate) { if (EntityVersions.TryGetValue(__instance, out var tokens)) tokens.Remove(__0); } }
    private static void Completed(PlanetFactory __instance, int __1, int __result)
    { lock (Gate) {
        if (__result <= 0 || __1 <= 0 || UtilitiesPlugin.IsClient() || __instance.entityPool == null || __result >= __instance.entityPool.Length) return;
        // Treats __1 as the id of the prebuild being completed, and links the entity only if that
        // entry is still pending.
        if (!Pending.TryGetValue(__instance, out var entries) || !entries.TryGetValue(__1, out var pending) || !StillPending(pending)) return;
        var entity = __instance.entityPool[__result];
        // The entity must have the same prototype, lie within 0.01 units of the recorded position
        // (squared distance below 0.0001), and carry a recorded entity token.
        if (entity.id != __result || entity.protoId != pending.Proto || (entity.pos - pending.Position).sqrMagnitude >= .0001f || !EntityTokens(__instance).TryGetValue(__result, out var token)) return;
        pending.EntityId = __result; pending.EntityToken = token; entries.Remove(__1);
    } }
    internal static bool StillPending(Entry e)
    { lock (Gate) {
        if (e?.Factory?.prebuildPool == null || e.EntityId != 0 || e.Id <= 0 || e.Id >= e.Factory.prebuildPool.Length) return false;
        if (!Tokens(e.Factory).TryGetValue(e.Id, out var token) || token != e.Token) return false;
        var data = e.Factory.prebuildPool[e.Id]; return data.id == e.Id && !data.isDestroyed && data.protoId == e.Proto && (data.pos - e.Position).sqrMagnitude < .0001f;
    } }
    internal static int ObjectId(Entry e)
    { lock (Gate) {
        if (e == null) return 0;
        // Returns the negated prebuild id for a pending entry, the entity id for a built one, and
        // 0 when the object changed or is gone. The dismantle callback receives this signed id.
        if (e.EntityId == 0) return StillPending(e) ? -e.Id : 0;
        if (e.Factory?.entityPool == null || e.EntityId <= 0 || e.EntityId >= e.Factory.entityPool.Length) return 0;
        if (!EntityTokens(e.Factory).TryGetValue(e.EntityId, out var token) || token != e.EntityToken) return 0;
        var data = e.Factory.entityPool[e.EntityId];
        return data.id == e.EntityId && data.protoId == e.Proto && (data.pos - e.Position).sqrMagnitude < .0001f ? e.EntityId : 0;
    } }
    internal static void BeginUndo(PlanetFactory factory, int owner, Func<PlanetFactory, int, bool> dismantle, Action<string> done, Func<bool> valid = null)
    { lock (Gate) {
        if (Jobs.Any(j => ReferenceEquals(j.Factory, factory) && j.Owner == owner)) { done("An undo is already running for your constructions."); return; }
        var stack = StackFor(factory, owner, false); if (stack == null || stack.Count == 0) { done("No recorded construction of yours to undo on this planet."); return; }
        // Pops the newest batch now. Entries that cannot be dismantled are pushed back later as a
        // retry batch.
        var batch = stack.Pop(); Jobs.Add(new Job { Factory = factory, Owner = owner, Batch = batch, Index = batch.Entries.Count - 1, Dismantle = dismantle, Done = done, Valid = valid });
    } }
    /// <summary>
    /// Runs one tick at once and returns the job's message if it finished within that tick;
    /// otherwise it returns a queued notice.
    /// </summary>
    internal static string Undo(PlanetFactory factory, int owner, Func<PlanetFactory, int, bool> dismantle) { string result = null; BeginUndo(factory, owner, dismantle, m => result = m); TickJobs(); return result ?? "Undo queued; dismantling gradually."; }
    internal static void TickJobs()
    { lock (Gate) {
        // The budget is shared by all jobs in one call: at most 32 entries and about 3 ms.
        var timer = Stopwatch.StartNew(); var budget = 32;
        foreach (var job in Jobs.ToArray())
        {
            while (job.Index >= 0 && budget-- > 0 && timer.ElapsedMilliseconds < 3)
            {
                // If the validity check fails, every remaining entry counts as failed and moves to
                // Retry; for example, with Index 4, Failed grows by 5.
                if (job.Valid != null && !job.Valid()) { job.Failed += job.Index + 1; for (; job.Index >= 0; job.Index--) job.Retry.Add(job.Batch.Entries[job.Index]); break; }
                var entry = job.Batch.Entries[job.Index--]; var id = ObjectId(entry);
                if (id == 0) { job.Skipped++; Forget(entry); continue; }
                try { if (job.Dismantle(job.Factory, id)) { job.Removed++; Forget(entry); } else { job.Failed++; job.Retry.Add(entry); } }
                catch (Exception exception) { if (ObjectId(entry) != 0) { job.Failed++; job.Retry.Add(entry); } else { job.Removed++; Forget(entry); } UnityEngine.Debug.LogError("Utilities undo native dismantle: " + exception); }
            }
            if (job.Index >= 0) continue;
            var stack = StackFor(job.Factory, job.Owner, true);
            // If every entry in a batch was skipped, nothing was removed, so the job takes the
            // next older batch and works on it on a later tick.
            if (job.Removed == 0 && job.Failed == 0 && stack.Count > 0) { job.Batch = stack.Pop(); job.Index = job.Batch.Entries.Count - 1; continue; }
            // Retry was filled from the last entry backward, so reversing it restores placement
            // order before the batch goes back on top.
            if (job.Retry.Count > 0) { job.Retry.Reverse(); job.Batch.Entries = job.Retry; stack.Push(job.Batch); }
            Jobs.Remove(job);
            job.Done("Undo: " + job.Removed + " constructions dismantled; " + job.Skipped + " changed/removed entries skipped; " + job.Failed + " blocked (kept for retry).");
            if (budget <= 0 || timer.ElapsedMilliseconds >= 3) break;
        }
    } }
    internal static void Tick()
    { lock (Gate) {
        // History belongs to one GameMain.data instance, so all recorded state is reset when that
        // instance changes.
        if (!ReferenceEquals(world, GameMain.data)) Reset();
        TickJobs();
        // The request flag is consumed each tick, so a request made while undo cannot start is not
        // kept.
        bool wasRequested = requested; requested = false;
        // Starts on a request, or on the key press while the panel is closed. It does not start
        // during text input, before the plugin is ready, or in the menu demo.
        if (key == null || (!wasRequested && !(key.Value.IsDown() && !UtilitiesPlugin.Instance.PanelOpen)) || VFInput.inputing || !UtilitiesPlugin.Ready || DSPGame.IsMenuDemo) return;
        var factory = GameMain.mainPlayer?.factory; if (factory == null) return;
        if (UtilitiesPlugin.IsMultiplayer()) { if (!UtilitiesPlugin.NetworkReady) UIRealtimeTip.Popup(L10n.Text("Undo unavailable: multiplayer integration failed to initialize."), true, 0); else NebulaBridge.RequestUndo(factory.planetId); return; }
        var action = GameMain.mainPlayer.controller.actionBuild; var owner = GameMain.data;
        // Single player uses owner 0 and the player's own dismantle action. The job fails its
        // remaining entries if the game data changes or the player leaves this factory.
        BeginUndo(factory, 0, (f, id) => action.DoDismantleObject(id), m => UIRealtimeTip.Popup(L10n.Text(m), true, 0), () => ReferenceEquals(GameMain.data, owner) && ReferenceEquals(GameMain.mainPlayer?.factory, factory));
    } }
}
