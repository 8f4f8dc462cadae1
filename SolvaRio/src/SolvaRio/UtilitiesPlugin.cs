/*
 * Acts as the plugin entry point that wires every module together. Awake binds configuration,
 * installs the Harmony patches and optional modules, then tries to set up multiplayer networking
 * by reflection. Update drives the other modules' per-frame ticks, watches for a changed GameData
 * to reapply stack limits, and counts frames for the FPS readout. OnGUI draws the optional FPS
 * label and a draggable tabbed settings window. The explicit IModCanSave members store station
 * policy with each save, while the public Export/Import pair used for multiplayer settings
 * delegate to NebulaBridge.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using crecheng.DSPModSave;
using HarmonyLib;
using SyteTo;
using NebulaAPI.Interfaces;
using UnityEngine;
namespace SolvaRio;

/// <summary>
/// Declares the plugin identity, hard dependencies on the multiplayer API and the save library, a
/// soft dependency that only orders loading when present, and asks the save library to load this
/// mod's data first.
/// </summary>
[BepInPlugin(Guid, "Essentials", "1.0.0")]
[BepInDependency("dsp.nebula-multiplayer-api", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("com.jose.modjose.genesistest", BepInDependency.DependencyFlags.SoftDependency)]
[ModSaveSettings(LoadOrder = LoadOrder.First)]
[BepInDependency("crecheng.DSPModSave", BepInDependency.DependencyFlags.HardDependency)]
public sealed class UtilitiesPlugin : BaseUnityPlugin, IMultiplayerModWithSettings, IMultiplayerMod, IModCanSave {
  // Per-save data written through DSPModSave.
  void IModCanSave.Export(BinaryWriter w) { StationPolicy.Write(w); }
  void IModCanSave.Import(BinaryReader r) { StationPolicy.Import(r); }
  /// <summary>
  /// Delegates to StationPolicy when the save library loads a save that has no data for this mod.
  /// </summary>
  public void IntoOtherSave() { StationPolicy.IntoOtherSave(); }
  public const string Guid = "com.mellatia.utilities";
  public string Version { get; } = "1.0.0";
  /// <summary>
  /// Version compatibility is decided by MultiplayerProtocol.Match rather than by string equality.
  /// </summary>
  public bool CheckVersion(string hostVersion, string clientVersion) { return MultiplayerProtocol.Match(hostVersion, clientVersion); }
  public void Export(BinaryWriter w) { NebulaBridge.Export(w); }
  public void Import(BinaryReader r) { NebulaBridge.Import(r); }
  internal static UtilitiesPlugin Instance;
  /// <summary>
  /// Modules such as CutMove do nothing until game data exists and the game reports itself running.
  /// </summary>
  internal static bool Ready { get { return GameMain.data != null && GameMain.isRunning; } }
  internal bool PanelOpen { get { return open; } }
  internal void ClosePanel() { open = false; }
  internal void OpenPanel() { open = true; }
  internal void OpenLogisticsMenu() {
    // Index 3 is the Logistics tab, and the call does nothing while StationPolicy reports that it
    // cannot be edited.
    if (!StationPolicy.Editable) return;
    tab = 3; open = true;
  }
  /// <summary>
  /// Neither hook is assigned in this class; callers use ?.Invoke, so a null hook is skipped.
  /// </summary>
  internal static Action PublishSettings, NetworkTick;
  /// <summary>
  /// Valid only after Awake has set Instance.
  /// </summary>
  internal static Harmony Patches { get { return Instance.harmony; } }
  ConfigEntry<KeyboardShortcut> panelKey;
  internal ConfigEntry<int> materials, buildings;
  ConfigEntry<bool> showFps, pings, ghosts;
  GUIStyle opaqueWindow;
  /// <summary>
  /// displayedClient records whether the last Stacks draw showed host values, so the next editable
  /// draw reloads the local values once.
  /// </summary>
  bool open, displayedClient;
  int tab;
  Rect window = new Rect(40f, 70f, 540f, 650f);
  Vector2 scroll;
  string materialsText, buildingsText;
  float elapsed, avg;
  int frames;
  Harmony harmony;
  internal static bool NetworkReady;
  GameData world;
  bool catalogReady;
  /// <summary>
  /// The host's stack limits as received. Null shows as empty or "waiting" in the Stacks tab.
  /// </summary>
  internal static int? HostItems, HostBuildings;
  /// <summary>
  /// Both checks are evaluated on every call, so joining or leaving a session is seen immediately.
  /// </summary>
  internal static Func<bool> IsClient = () => NebulaAPI.NebulaModAPI.IsMultiplayerActive && NebulaAPI.NebulaModAPI.MultiplayerSession?.IsClient == true;
  internal static Func<bool> IsMultiplayer = () => NebulaAPI.NebulaModAPI.IsMultiplayerActive;
  void Awake() {
    Instance = this;
    // Setting a value does not write the file. Config.Save is called explicitly on panel close,
    // Apply and Restore.
    Config.SaveOnConfigSet = false;
    panelKey = Config.Bind("Interface", "PanelKey", new KeyboardShortcut(KeyCode.F10, KeyCode.LeftControl), "Open Essentials. Default: Left Ctrl + F10.");
    // 0 keeps the original limits, and the bound range rejects values outside 0–30000.
    materials = Config.Bind("Stacks", "ItemsAndMaterials", 0, new ConfigDescription("0 = each mod/game's original limits; otherwise 1-30000. Buildings have a separate setting.", new AcceptableValueRange<int>(0, 30000)));
    buildings = Config.Bind("Stacks", "Buildings", 0, new ConfigDescription("0 = original building limits; otherwise 1-30000.", new AcceptableValueRange<int>(0, 30000)));
    showFps = Config.Bind("Graphics", "ShowFPS", false, "Show a one-second average of real frame rate and frame time.");
    pings = Config.Bind("Modules", "Pings", true, "Enable Alt+middle-click ground pings. Restart to change this module.");
    ghosts = Config.Bind("Modules", "GhostConstruction", true, "Connect sorters and Shift-drag to unbuilt buildings/belts. Restart to change this module.");
    harmony = new Harmony(Guid);
    L10n.InstallSpanish(harmony);
    StackSettings.Install(harmony);
    SafeStackLimits.Install(harmony);
    RenderOptions.Install(harmony);
    GraphicsSettings.Install(harmony);
    UndoConstruction.Install(harmony, Config);
    MoveItems.Install(harmony, Config);
    RecipeSearch.Install(harmony);
    StationSettings.Install(harmony, Config);
    StationPolicy.Install(harmony); LogisticsMenu.Install(harmony);
    CutMove.Install(harmony, Config);
    GasEquator.Configure(Config);
    // These module switches are read only here, so changing them needs a restart, as their
    // descriptions say.
    if (ghosts.Value) { GhostSorters.Install(harmony, Config); GhostDrag.Install(harmony); }
    if (pings.Value) gameObject.AddComponent<AstralPingView>().Configure(Config);
    // The bridge is resolved by name only when the multiplayer API type exists. Any exception
    // leaves NetworkReady false, which makes the Stacks tab read-only in multiplayer.
    if (AccessTools.TypeByName("NebulaAPI.NebulaModAPI") != null) {
      try {
        typeof(UtilitiesPlugin).Assembly.GetType("SolvaRio.NebulaBridge").GetMethod("Install",
          BindingFlags.Static | BindingFlags.Public).Invoke(null, null);
        NetworkReady = true;
      } catch (Exception ex) { NetworkReady = false; Logger.LogError("Essentials network setup failed; multiplayer mutations disabled: " + ex); }
    }
    gameObject.AddComponent<GraphicsSettings>();
    gameObject.AddComponent<RecipePins>();
    gameObject.AddComponent<GasEquator>();
    gameObject.AddComponent<DistantEffects>();
    // The text fields start from the config values and stay plain strings until Apply parses them.
    materialsText = materials.Value.ToString(); buildingsText = buildings.Value.ToString();
    Logger.LogInfo("Essentials " + Version + " | Ctrl+F10 settings | Alt+middle-click ping | optional Nebula");
  }
  void Update() {
    NetworkTick?.Invoke();
    StationPolicy.EnsureWorld();
    StationSettings.Tick();
    UndoConstruction.Tick(); CutMove.Tick();
    // The panel toggles only in a real game, not in the menu demo and not while typing. Closing it
    // saves the config.
    if (GameMain.isRunning && !DSPGame.IsMenuDemo && panelKey.Value.IsDown() && !VFInput.inputing) { open = !open; if (!open) Config.Save(); }
    if (open && Input.GetKeyDown(KeyCode.Escape)) { open = false; Config.Save(); }
    // After a load, a new game or a return to the menu, the stack limits are reapplied once the
    // item catalog exists. On returning to the menu outside multiplayer, host limits are discarded
    // and the local limits are applied at once.
    if (!ReferenceEquals(world, GameMain.data)) {
      world = GameMain.data; catalogReady = false;
      if (world == null && !IsMultiplayer()) { HostItems = HostBuildings = null; StackSettings.Apply(); }
    }
    // Runs once per world, on the first frame items are loaded.
    if (!catalogReady && GameMain.isRunning && LDB.items?.dataArray != null) { L10n.TryInstallGenesisJson(); StackSettings.Apply(); catalogReady = true; }
    elapsed += Time.unscaledDeltaTime; frames++;
    // The average is frames divided by a window of at least one second; for example, 61 frames in
    // 1.004 s gives 60.8 FPS.
    if (elapsed >= 1f) { avg = frames / elapsed; elapsed = 0f; frames = 0; }
  }
  void OnGUI() {
    var oldGui = UtilityGui.Begin();
    var oldFont = L10n.BeginGUI();
    try {
      // Frame time is 1000 / avg with avg floored at 0.1. 60 FPS shows 16.7 ms, and before the
      // first window completes, an avg of 0 shows 10000 ms.
      if (showFps.Value) GUI.Label(new Rect(12f, 5f, 280f, 28f), L10n.Text("Essentials  " + avg.ToString("0.0") + " FPS · " + (1000.0 / Math.Max(0.1, avg)).ToString("0.0") + " ms"));
      if (!open) return;
      // The window is limited to 540×650, shrinks to fit the GUI area minus margins, and then has
      // its position clamped so it stays fully on screen.
      window.width = Mathf.Min(540, UtilityGui.Width - 20);
      window.height = Mathf.Min(650, UtilityGui.Height - 30);
      window.x = Mathf.Clamp(window.x, 0f, Mathf.Max(0f, UtilityGui.Width - window.width));
      window.y = Mathf.Clamp(window.y, 0f, Mathf.Max(0f, UtilityGui.Height - window.height));
      // Create the backing only once. Recreating it during OnGUI, with several
      // GUI passes per frame, can keep Unity's texture/VRAM allocator churning.
      if (opaqueWindow == null) {
        opaqueWindow = new GUIStyle(GUI.skin.window);
        // A 1×1 black texture behind all eight states makes the window opaque, and each state gets
        // white text.
        var black = new Texture2D(1, 1, TextureFormat.RGBA32, false);
        black.SetPixel(0, 0, Color.black); black.Apply();
        GUIStyleState[] states = { opaqueWindow.normal, opaqueWindow.hover, opaqueWindow.active, opaqueWindow.focused, opaqueWindow.onNormal, opaqueWindow.onHover, opaqueWindow.onActive, opaqueWindow.onFocused };
        foreach (var state in states) { state.background = black; state.textColor = Color.white; }
      }
      // Outside a running game, the title signals that only logistics for the next game can be
      // edited.
      window = GUI.Window(754201, window, Draw, L10n.Text(GameMain.isRunning && !DSPGame.IsMenuDemo ? "Essentials · " + Version : "Logistics · next game"), opaqueWindow);
      // While the mouse is over the window, the game's input is flagged as on GUI, and a held left
      // button is passed to UseMouseLeft.
      if (window.Contains(UtilityGui.Mouse)) { VFInput.onGUI = true; if (Input.GetMouseButton(0)) VFInput.UseMouseLeft(); }
    } finally { GUI.matrix = oldGui; L10n.EndGUI(oldFont); }
  }
  void Draw(int id) {
    // The close button sits in the top-right corner of the title bar and saves, like the key
    // toggle.
    if (GUI.Button(new Rect(window.width - 34f, 3f, 28f, 21f), L10n.Text("×"))) { open = false; Config.Save(); return; }
    GUILayout.BeginArea(new Rect(14f, 32f, window.width - 28f, window.height - 46f));
    // In the menu or demo, only station settings are shown, with no tabs.
    if (!GameMain.isRunning || DSPGame.IsMenuDemo) {
      scroll = GUILayout.BeginScrollView(scroll);
      StationSettings.Draw();
      GUILayout.EndScrollView(); GUILayout.EndArea(); GUI.DragWindow(new Rect(0f, 0f, window.width - 40f, 25f)); return;
    }
    tab = GUILayout.Toolbar(tab, L10n.Text(new[] { "Graphics", "Stacks", "Construction", "Logistics" }));
    scroll = GUILayout.BeginScrollView(scroll);
    if (tab == 1) {
      GUILayout.Label(L10n.Text("STACK LIMITS"));
      GUILayout.Label(L10n.Text("0 keeps original limits. Maximum: 30000. Existing oversized stacks keep every item."));
      // Stacks can be edited only by a host or in singleplayer, and in multiplayer only once
      // networking set up successfully.
      bool editable = !IsClient() && (!IsMultiplayer() || NetworkReady);
      // Clients mirror the host values, or empty text while they are unknown. The first editable
      // draw after that restores the local config text.
      if (!editable) { materialsText = HostItems?.ToString() ?? ""; buildingsText = HostBuildings?.ToString() ?? ""; }
      else if (displayedClient) { materialsText = materials.Value.ToString(); buildingsText = buildings.Value.ToString(); }
      displayedClient = !editable;
      GUI.enabled = editable;
      GUILayout.BeginHorizontal();
      GUILayout.Label(L10n.Text("Items / materials"), GUILayout.Width(175f));
      // The five-character limit fits the maximum of 30000.
      materialsText = UtilityGui.StackInput(GUILayout.TextField(materialsText, 5));
      GUILayout.EndHorizontal();
      GUILayout.BeginHorizontal();
      GUILayout.Label(L10n.Text("Buildings"), GUILayout.Width(175f));
      buildingsText = UtilityGui.StackInput(GUILayout.TextField(buildingsText, 5));
      GUILayout.EndHorizontal();
      GUILayout.BeginHorizontal();
      // Apply stays disabled until both fields contain text.
      GUI.enabled = editable && materialsText.Length > 0 && buildingsText.Length > 0;
      if (GUILayout.Button(L10n.Text("Apply stacks"))) {
        int nextMaterials, nextBuildings;
        // Both values are parsed and validated before either is assigned, so a bad field leaves
        // both settings unchanged.
        if (int.TryParse(materialsText, out nextMaterials) && int.TryParse(buildingsText, out nextBuildings) && StackSettings.Valid(nextMaterials) && StackSettings.Valid(nextBuildings)) {
          materials.Value = nextMaterials; buildings.Value = nextBuildings;
          Config.Save(); StackSettings.Apply(); PublishSettings?.Invoke(); UIRealtimeTip.Popup(L10n.Text("Essentials: stack limits applied."), "ui-click-1", 0);
        } else UIRealtimeTip.Popup(L10n.Text("Enter a whole number between 0 and 30000."), true, 0);
      }
      GUI.enabled = editable;
      if (GUILayout.Button(L10n.Text("Restore original limits"))) {
        // Sets both limits to 0, meaning original limits, then applies, publishes to peers and
        // saves.
        materials.Value = buildings.Value = 0; materialsText = buildingsText = "0";
        StackSettings.Apply(); PublishSettings?.Invoke(); Config.Save();
        UIRealtimeTip.Popup(L10n.Text("Essentials: stack limits applied."), "ui-click-1", 0);
      }
      GUILayout.EndHorizontal();
      GUI.enabled = true;
      if (!editable) GUILayout.Label(L10n.Text("Multiplayer: the host controls stacks. Current host limits: " + (HostItems?.ToString() ?? "waiting") + " / " + (HostBuildings?.ToString() ?? "waiting")));
    }
    if (tab == 0) { GraphicsSettings.Draw(); showFps.Value = GUILayout.Toggle(showFps.Value, L10n.Text("Show FPS and frame time")); }
    if (tab == 2) {
      GUILayout.Space(15); GUILayout.Label(L10n.Text("CONSTRUCTION & PINGS"));
      GUILayout.Label(L10n.Text("Ghost sorter connections and Shift-drag: " + (ghosts.Value ? "enabled" : "disabled") + "\nGround ping: Alt+middle-click places a ping immediately.\nUse the BepInEx config to disable individual modules (restart).\nAll peers need the same Essentials version. The host synchronizes stacks; graphics remain local."));
      GUILayout.Space(8); GUILayout.Label(L10n.Text("Ctrl+Z: undo the last placement batch, pending or built. Native dismantling handles refunds. History lasts this session. Multiplayer: the host validates your own placement history."));
      if (GUILayout.Button(L10n.Text("Undo latest construction"))) UndoConstruction.Request();
    }
    // Cut-and-paste and equator settings are drawn under the same Construction tab.
    if (tab == 2) { CutMove.Draw(); GasEquator.DrawSetting(); }
    if (tab == 3) StationSettings.Draw();
    GUILayout.Space(12); GUILayout.Label(L10n.Text("Settings shortcut: " + panelKey.Value.ToString() + " (configurable in BepInEx)."));
    // The drag strip stops 40 pixels short of the right edge, so the close button still receives
    // clicks.
    GUILayout.EndScrollView(); GUILayout.EndArea(); GUI.DragWindow(new Rect(0f, 0f, window.width - 40f, 25f));
  }
  /// <summary>
  /// On unload, graphics are restored and only the patches registered under this plugin's id are
  /// removed.
  /// </summary>
  void OnDestroy() { GraphicsSettings.Restore(false); harmony?.UnpatchAll(Guid); }
}
