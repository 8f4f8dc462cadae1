/*
 * Implements cut-and-paste of buildings on top of the game's blueprint copy tool. Ctrl+X in Tick
 * opens copy mode and sets selecting. While selecting, Ctrl+V reaches ToPaste, which snapshots
 * each selected object's id, prototype and position, puts a cloned blueprint on the clipboard and
 * creates a Job. Later Tick calls dismantle the job's entries in batches, rechecking each against
 * its snapshot through Alive, and open paste mode once none remain. The static flags selecting and
 * cutting, plus job, are the state shared between the prefix and the per-frame tick; all three are
 * reset whenever the GameData object changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using SyteTo;
using UnityEngine;

namespace SolvaRio;
// Ctrl+X selects; Ctrl+V copies, dismantles through the game, then opens normal paste.
// Buildings are removed over several frames; refunds therefore follow the game.
internal static class CutMove {
  /// <summary>
  /// Reflection handles on private members of the copy tool: the set of selected ids and the
  /// blueprint built from them.
  /// </summary>
  static readonly System.Reflection.FieldInfo Selection = AccessTools.Field(typeof(BuildTool_BlueprintCopy), "selectedObjIds");
  static readonly System.Reflection.FieldInfo Blueprint = AccessTools.Field(typeof(BuildTool_BlueprintCopy), "blueprint");
  /// <summary>
  /// world records which GameData the flags belong to. armedFrame is the frame Ctrl+X opened copy
  /// mode, and it gives the tool a short grace period before an inactive tool cancels selection.
  /// </summary>
  static ConfigEntry<bool> enabled; static bool selecting, cutting; static int armedFrame; static GameData world;
  /// <summary>
  /// Snapshot of one selected object: a positive id indexes entityPool, and a negative id is a
  /// prebuild stored at index -id.
  /// </summary>
  sealed class Entry { internal int id, proto; internal Vector3 pos; }
  /// <summary>
  /// sent counts entries already handed to dismantling, and until is an unscaled-time deadline.
  /// openPaste is cleared by Escape during the job, so the blueprint then stays only on the
  /// clipboard.
  /// </summary>
  sealed class Job { internal PlanetFactory factory; internal BlueprintData blueprint; internal Entry[] entries; internal int sent; internal float until; internal bool openPaste = true; }
  static Job job;
  internal static void Install(Harmony h, ConfigFile config) {
    enabled = config.Bind("Construction", "CutAndPaste", true, "Ctrl+X selects buildings with the native blueprint tool. Ctrl+V cuts into the clipboard using native dismantling/refunds, then opens native paste. Escape cancels selection; after cutting, items are refunded and the blueprint remains on the clipboard. Maximum 512 objects.");
    // Priority 800 is Harmony's highest named priority, so this prefix runs ahead of
    // default-priority prefixes on the same method.
    h.Patch(AccessTools.Method(typeof(BuildTool_BlueprintCopy), "UseToPasteNow"), prefix: new HarmonyMethod(typeof(CutMove), nameof(ToPaste)) { priority = 800 });
  }
  static void Tip(string s) { UIRealtimeTip.Popup(L10n.Text(s), true, 0); }
  /// <summary>
  /// Every selected id must have become a blueprint building, so nothing is dismantled that the
  /// paste cannot restore. For example, 10 selected ids producing 9 buildings are rejected, and 600
  /// ids are rejected regardless.
  /// </summary>
  internal static bool ValidSize(int selection, int buildings) { return selection > 0 && selection <= 512 && selection == buildings; }
  /// <summary>
  /// The squared-distance limit of 0.0001 allows about 0.01 units of float drift. A different
  /// object reusing the same slot at another spot therefore fails.
  /// </summary>
  internal static bool Same(int expectedId, int actualId, int expectedProto, int actualProto, Vector3 expected, Vector3 actual) {
    return expectedId == actualId && expectedProto == actualProto && (expected - actual).sqrMagnitude < 0.0001f;
  }
  /// <summary>
  /// Confirms that the pool slot still holds the snapshotted object. Bounds are checked against
  /// both the cursor and the array length, prebuilds must also not be flagged destroyed, and id 0
  /// is never valid.
  /// </summary>
  static bool Alive(PlanetFactory f, Entry e) {
    if (f == null || e.id == 0) return false;
    if (e.id > 0) {
      if (f.entityPool == null || e.id >= f.entityCursor || e.id >= f.entityPool.Length) return false;
      var x = f.entityPool[e.id];
      return Same(e.id, x.id, e.proto, x.protoId, e.pos, x.pos);
    }
    int p = -e.id;
    if (f.prebuildPool == null || p >= f.prebuildCursor || p >= f.prebuildPool.Length) return false;
    var y = f.prebuildPool[p];
    return !y.isDestroyed && Same(p, y.id, e.proto, y.protoId, e.pos, y.pos);
  }
  // Native copy tool: top-level buildings only. Foundations etc. are ignored.
  static bool ToPaste(BuildTool_BlueprintCopy __instance) {
    // Outside selection, the original method runs unless a cut is in progress, in which case it is
    // suppressed. During selection, the original never runs.
    if (!selecting || cutting) return !cutting;
    // A repeated Ctrl+V while a job exists is swallowed.
    if (job != null) return false;
    if (!(Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) || !Input.GetKeyDown(KeyCode.V)) return false;
    var ids = Selection.GetValue(__instance) as System.Collections.Generic.HashSet<int>;
    // Descending order puts entities first, highest id first, then prebuilds from -1 downward.
    // Entries are dismantled in this order.
    var selected = ids?.OrderByDescending(i => i).ToArray();
    if (selected == null || selected.Length == 0) { Tip("Cut: select buildings first, then press Ctrl+V."); return false; }
    // Rebuilds the blueprint from the current selection, so the size check and the clipboard copy
    // match exactly these ids.
    AccessTools.Method(typeof(BuildTool_BlueprintCopy), "RefreshBlueprintData").Invoke(__instance, null);
    var cut = Blueprint.GetValue(__instance) as BlueprintData;
    if (cut == null || !ValidSize(selected.Length, cut.buildings?.Length ?? 0)) { Tip("Cut: select 1-512 buildings that can all be copied into a blueprint. Foundations are not moved."); return false; }
    var factory = GameMain.localPlanet?.factory; if (factory == null || __instance.factory != factory) return false;
    var entries = new System.Collections.Generic.List<Entry>();
    foreach (int id in selected) {
      if (id > 0 && factory.entityPool != null && id < factory.entityCursor && id < factory.entityPool.Length) {
        var e = factory.entityPool[id]; entries.Add(new Entry { id = id, proto = e.protoId, pos = e.pos }); continue;
      }
      if (id < 0 && factory.prebuildPool != null && -id < factory.prebuildCursor && -id < factory.prebuildPool.Length) {
        var p = factory.prebuildPool[-id]; entries.Add(new Entry { id = id, proto = p.protoId, pos = p.pos });
      }
    }
    // An id that failed the bounds checks shrinks entries, and a slot that no longer matches fails
    // Alive. Either case aborts before the clipboard is touched.
    if (entries.Count != selected.Length || entries.Any(e => !Alive(factory, e))) { Tip("Cut: selection changed. Select the buildings again."); return false; }
    var clip = cut.Clone(); clip.ClearReforms();
    GameMain.mainPlayer.controller.actionBuild.blueprintClipboard = clip;
    // The job gets 20 seconds of unscaled time to finish.
    job = new Job { factory = factory, blueprint = clip, entries = entries.ToArray(), until = Time.unscaledTime + 20f };
    // Setting cutting makes the prefix suppress UseToPasteNow until the job ends.
    selecting = false; cutting = true; Tip("Cut: returning buildings through native dismantling. Waiting for the host if online...");
    return false;
  }
  // Dismantles up to 24 objects per frame through the game's own dismantling.
  internal static void Tick() {
    // When a save is loaded or unloaded, all state is dropped, so a job never outlives its world.
    if (!ReferenceEquals(world, GameMain.data)) { world = GameMain.data; selecting = cutting = false; job = null; }
    if (!((enabled != null && enabled.Value) && UtilitiesPlugin.Ready)) return;
    var p = GameMain.mainPlayer; var build = p?.controller?.actionBuild; if (build == null) return;
    if (job != null) {
      if (Input.GetKeyDown(KeyCode.Escape)) job.openPaste = false;
      // Changing planets abandons the job. Entries already sent to dismantling are not restored.
      if (GameMain.localPlanet?.factory != job.factory || build.factory != job.factory) { job = null; cutting = false; Tip("Cut stopped: planet changed. Your blueprint remains on the clipboard."); }
      else {
        // Sends at most 24 entries per frame; for example, 60 entries go out as 24, 24 and 12 over
        // three frames. Entries already gone are skipped rather than dismantled again.
        for (int n = Math.Min(job.entries.Length, job.sent + 24); job.sent < n; job.sent++) { var e = job.entries[job.sent]; if (Alive(job.factory, e)) build.DoDismantleObject(e.id); }
        // Dismantling may finish on later frames, so completion is polled every frame until no
        // entry is alive or the deadline passes.
        if (job.sent == job.entries.Length && job.entries.All(e => !Alive(job.factory, e))) {
          var clip = job.blueprint; bool open = job.openPaste; job = null; cutting = false;
          if (open) p.controller.OpenBlueprintPasteMode(clip, "", false);
          Tip("Cut complete. Place the blueprint; Esc keeps it on the clipboard.");
        } else if (Time.unscaledTime > job.until) { job = null; cutting = false; Tip("Cut incomplete: some objects were not dismantled. The blueprint is still on the clipboard; check the original area."); }
      }
      return;
    }
    // The two-frame grace lets copy mode become active after OpenBlueprintCopyMode. After that,
    // closing the tool by any means ends selection.
    if (selecting && Time.frameCount > armedFrame + 2 && (build.blueprintCopyTool == null || !build.blueprintCopyTool.active)) selecting = false;
    // Shortcuts are ignored while text is being typed or the cursor is over GUI.
    if (VFInput.inputing || VFInput.onGUI) return;
    if (Input.GetKeyDown(KeyCode.Escape)) { selecting = false; return; }
    bool control = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
    // Ctrl+V during selection also invokes the prefix directly on the copy tool, rather than only
    // when the game calls UseToPasteNow.
    if (control && Input.GetKeyDown(KeyCode.V) && selecting) { ToPaste(build.blueprintCopyTool); return; }
    if (control && Input.GetKeyDown(KeyCode.X)) {
      // A blueprintLimit of zero or less is treated as blueprints not yet researched.
      if (GameMain.history == null || GameMain.history.blueprintLimit <= 0) { Tip("Cut requires blueprint research."); return; }
      // selecting becomes true only if the controller actually has a copy tool.
      p.controller.OpenBlueprintCopyMode(false); selecting = build.blueprintCopyTool != null; armedFrame = Time.frameCount;
      Tip("Cut: select buildings, then Ctrl+V to cut and paste. Esc cancels before cutting.");
    }
  }
  internal static void Draw() {
    GUILayout.Label(L10n.Text("Ctrl+X: select buildings. Ctrl+V: cut with normal refunds, then place the blueprint. Esc cancels selection. After cutting, the blueprint stays on the clipboard. Foundations are not moved."));
    // Writes the entry in memory only. Because the plugin turns off SaveOnConfigSet, the value
    // reaches disk when the panel saves.
    if (enabled != null) enabled.Value = GUILayout.Toggle(enabled.Value, L10n.Text("Enable cut and paste"));
  }
}
