/*
 * Freezes station topology settings (slot counts, capacity factors, drone and vessel limits) per
 * world, shows a recipe browser window, and places, draws and relays ground pings. For stations,
 * Harmony prefixes on GameData.NewGame and Import bind the world and set Current from the host
 * snapshot, the configured defaults, or a value read earlier by Import(BinaryReader). A Destroy
 * postfix clears that binding. So a saved policy must be read before the GameData.Import prefix
 * runs. For pings, AstralPingView.Update raycasts the local planet, builds and validates a packet,
 * shows it and hands it to PingNetwork.Sender; packets placed in PingNetwork.Incoming are drained
 * on the next Update.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SolvaRio
{
    /// <summary>
    /// Client and save authority for station topology. Station containers own capacities, so the
    /// values are frozen before DSP creates/loads worlds. Nebula hosts advertise the frozen values;
    /// clients write them after Nebula's GameDesc has been applied and before GameData.NewGame/Import.
    /// </summary>
    internal static class StationPolicy
    {
        /// <summary>
        /// Immutable snapshot of one station configuration; invalid values are rejected in the
        /// constructor, so every instance is within range.
        /// </summary>
        internal sealed class Policy
        {
            internal readonly int PlanetSlots, StarSlots, Drones, Vessels;
            internal readonly float PlanetFactor, StarFactor;
            internal readonly bool Legacy;
            internal Policy(int p, int s, float a, float b, int d, int v, bool legacy = false)
            {
                // Drones must be 0–300 and vessels 0–30, with slots and factors checked by
                // StationSettings.Valid; anything else throws InvalidDataException to the caller.
                if (!(StationSettings.Valid(p, s, a, b) && d >= 0 && d <= 300 && v >= 0 && v <= 30))
                    throw new InvalidDataException("Invalid saved station configuration");
                PlanetSlots = p; StarSlots = s; PlanetFactor = a; StarFactor = b; Drones = d; Vessels = v; Legacy = legacy;
            }
            /// <summary>
            /// Compares every value except Legacy, using exact float equality, so a Native policy
            /// equals a non-legacy one holding the same numbers.
            /// </summary>
            internal bool Same(Policy p) => p != null && PlanetSlots == p.PlanetSlots && StarSlots == p.StarSlots &&
                PlanetFactor == p.PlanetFactor && StarFactor == p.StarFactor && Drones == p.Drones && Vessels == p.Vessels;
        }
        /// <summary>
        /// Policy for the bound world; null when no world is bound.
        /// </summary>
        internal static Policy Current;
        /// <summary>
        /// pendingSave holds a policy read from a save until the next load consumes it; pendingHost
        /// holds the last host snapshot.
        /// </summary>
        private static Policy pendingSave, pendingHost;
        /// <summary>
        /// The GameData instance the current values belong to; Destroy only resets when this exact
        /// instance is destroyed.
        /// </summary>
        private static GameData owner;
        /// <summary>
        /// Only a non-client with no world loaded, or only the menu demo loaded, may edit the
        /// settings.
        /// </summary>
        internal static bool Editable => !UtilitiesPlugin.IsClient() && (GameMain.data == null || DSPGame.IsMenuDemo);
        internal static bool Ready => Current != null;
        internal static Policy Defaults() => new Policy(StationSettings.PlanetSlots.Value, StationSettings.StarSlots.Value,
            StationSettings.PlanetFactor.Value, StationSettings.StarFactor.Value, StationSettings.DroneLimit.Value, StationSettings.VesselLimit.Value);
        /// <summary>
        /// Zero slots, factors of 1 and zero drones and vessels, flagged Legacy; loads use it when
        /// no saved policy was read.
        /// </summary>
        internal static Policy Native() => new Policy(0, 0, 1, 1, 0, 0, true);
        internal static Policy FromHost(MultiplayerProtocol.StackSnapshot s) => new Policy(s.PlanetSlots, s.StarSlots,
            s.PlanetFactor, s.StarFactor, s.Drones, s.Vessels);

        internal static void AcceptHost(MultiplayerProtocol.StackSnapshot s)
        {
            Policy p = FromHost(s);
            // Before a world is bound, any snapshot replaces the previous one; once bound, a
            // snapshot differing from pendingHost, or on a client from Current, throws.
            if (owner != null && ((pendingHost != null && !pendingHost.Same(p)) ||
                (Current != null && UtilitiesPlugin.IsClient() && !Current.Same(p))))
                throw new InvalidDataException("Host station settings changed during a running game");
            pendingHost = p;
            // A host only records the snapshot, while a client adopts it immediately as Current.
            if (UtilitiesPlugin.IsClient()) { Current = p; StationSettings.Host = s; }
        }
        /// <summary>
        /// Refreshes Current from configuration only on a non-client with no bound world and no
        /// running game.
        /// </summary>
        internal static void PrepareHost() { if (!UtilitiesPlugin.IsClient() && owner == null && !GameMain.isRunning && (GameMain.data == null || DSPGame.IsMenuDemo)) Current = Defaults(); }

        internal static void Install(Harmony h)
        {
            // Priority.First puts these prefixes ahead of lower-priority prefixes on the same
            // methods, so Current is set before they read it.
            h.Patch(AccessTools.Method(typeof(GameData), "NewGame"), prefix: new HarmonyMethod(typeof(StationPolicy), nameof(NewGame)) { priority = Priority.First });
            h.Patch(AccessTools.Method(typeof(GameData), "Import"), prefix: new HarmonyMethod(typeof(StationPolicy), nameof(LoadGame)) { priority = Priority.First });
            h.Patch(AccessTools.Method(typeof(GameData), "Destroy"), postfix: new HarmonyMethod(typeof(StationPolicy), nameof(Destroy)));
        }
        private static void NewGame(GameData __instance)
        {
            if (DSPGame.IsMenuDemo) return;
            // A client takes pendingHost, which stays null if no snapshot arrived; a host takes
            // the configured defaults. Clearing pendingSave keeps a stale save value out of a
            // later load.
            owner = __instance; Current = UtilitiesPlugin.IsClient() ? pendingHost : Defaults(); pendingSave = null;
            StationSettings.RestoreDescriptors();
        }
        private static void LoadGame(GameData __instance)
        {
            if (DSPGame.IsMenuDemo) return;
            // A host uses the policy stored by Import(BinaryReader), falling back to Native when
            // none was read.
            owner = __instance; Current = UtilitiesPlugin.IsClient() ? pendingHost : (pendingSave ?? Native()); pendingSave = null;
            StationSettings.RestoreDescriptors();
        }
        private static void Destroy(GameData __instance)
        {
            // Destroys of other GameData instances, such as the menu demo, leave the bound state
            // untouched.
            if (owner != __instance) return;
            owner = null; Current = null; pendingHost = null; StationSettings.Host = null; StationSettings.RestoreDescriptors();
        }
        /// <summary>Binds the running world when neither NewGame nor Import has claimed it yet.</summary>
        internal static void EnsureWorld() { if (GameMain.isRunning && !DSPGame.IsMenuDemo && GameMain.data != null && owner != GameMain.data) { owner = GameMain.data; Current = UtilitiesPlugin.IsClient() ? pendingHost : (pendingSave ?? Native()); pendingSave = null; } }

        /// <summary>
        /// Layout: int schema 45501, planet slots, star slots, two float factors, drones, vessels,
        /// legacy bool; Read must consume the same order. Native is written when nothing is bound.
        /// </summary>
        internal static void Write(BinaryWriter w)
        {
            Policy p = Current ?? Native(); const int Schema = 45501;
            w.Write(Schema); w.Write(p.PlanetSlots); w.Write(p.StarSlots); w.Write(p.PlanetFactor); w.Write(p.StarFactor);
            w.Write(p.Drones); w.Write(p.Vessels); w.Write(p.Legacy);
        }
        internal static Policy Read(BinaryReader r)
        {
            // Any other schema throws; the Policy constructor then re-validates every value.
            if (r.ReadInt32() != 45501) throw new InvalidDataException("Unsupported Utilities station save schema");
            return new Policy(r.ReadInt32(), r.ReadInt32(), r.ReadSingle(), r.ReadSingle(), r.ReadInt32(), r.ReadInt32(), r.ReadBoolean());
        }
        /// <summary>
        /// Only stores the value; it takes effect at the next LoadGame or EnsureWorld.
        /// </summary>
        internal static void Import(BinaryReader r) { pendingSave = Read(r); }
        /// <summary>
        /// Unlike Destroy, this also unbinds the world regardless of which instance owns it.
        /// </summary>
        internal static void EndNetwork() { pendingHost = null; Current = null; owner = null; StationSettings.Host = null; StationSettings.RestoreDescriptors(); }
        /// <summary>
        /// Replaces any policy read earlier with native values for the next load.
        /// </summary>
        internal static void IntoOtherSave() { pendingSave = Native(); }
    }

    /// <summary>
    /// At most one instance per plugin GameObject, reused by Open; the window is hidden while
    /// selected is zero or less.
    /// </summary>
    public sealed class RecipeExplorer : MonoBehaviour
    {
        private int selected;
        private int tab;
        private Vector2 scroll;
        private GUIStyle style;
        /// <summary>
        /// World the window was opened for; Update closes the window when GameMain.data changes.
        /// </summary>
        private GameData world;
        private Rect window = new Rect(70, 80, 560, 580);
        /// <summary>
        /// Requires GridIndex ≥ 1101, a hundreds digit of 1–8 and last two digits of 1–17. Example:
        /// 1205 gives 2 and 5, so it passes; 1018 fails the lower bound.
        /// </summary>
        internal static bool Visible(RecipeProto recipe) => recipe != null && recipe.GridIndex >= 1101 &&
            recipe.GridIndex % 1000 / 100 >= 1 && recipe.GridIndex % 1000 / 100 <= 8 && recipe.GridIndex % 100 >= 1 && recipe.GridIndex % 100 <= 17;
        /// <summary>
        /// With uses true, matches recipes taking the item as input; otherwise recipes producing
        /// it. Null item arrays count as empty, and results are ordered by ID.
        /// </summary>
        internal static RecipeProto[] Routes(int item, bool uses)
        {
            var all = LDB.recipes?.dataArray ?? new RecipeProto[0];
            return all.Where(r => Visible(r) && ((uses ? r.Items : r.Results) ?? new int[0]).Contains(item)).OrderBy(r => r.ID).ToArray();
        }
        internal static void Open(int item)
        {
            // Unknown item ids and a missing plugin instance are ignored.
            if (UtilitiesPlugin.Instance == null || LDB.items.Select(item) == null) return;
            var window = UtilitiesPlugin.Instance.gameObject.GetComponent<RecipeExplorer>() ?? UtilitiesPlugin.Instance.gameObject.AddComponent<RecipeExplorer>();
            window.selected = item; window.world = GameMain.data; window.tab = 0; window.scroll = Vector2.zero;
        }
        private void Update()
        {
            // A world change closes the window.
            if (world != GameMain.data) { world = GameMain.data; selected = 0; }
            if (selected > 0 && Input.GetKeyDown(KeyCode.Escape)) selected = 0;
        }
        private static string Text(string s) => global::SyteTo.L10n.Text(s);
        private static string ItemName(int id) { var p = LDB.items.Select(id); return p == null ? id.ToString() : Text(p.name); }
        /// <summary>
        /// Pairs each id with the count at the same index, showing 0 where counts are shorter.
        /// Example: ids {A, B}, counts {2} gives "2 × A + 0 × B".
        /// </summary>
        private static string Batch(int[] ids, int[] counts)
        {
            if (ids == null) return "";
            return string.Join(" + ", ids.Select((id, i) => (counts != null && i < counts.Length ? counts[i] : 0) + " × " + ItemName(id)).ToArray());
        }
        private void OnGUI()
        {
            if (selected <= 0 || !UtilitiesPlugin.Ready || DSPGame.IsMenuDemo) return;
            // Both the previous matrix and the previous font are restored in the finally block,
            // even if drawing throws.
            var matrix = UtilityGui.Begin(); var previousFont = global::SyteTo.L10n.BeginGUI();
            try
            {
                // Built once: a 1×1 black texture on every state makes the window fully opaque.
                if (style == null)
                {
                    style = new GUIStyle(GUI.skin.window);
                    var opaque = new Texture2D(1, 1, TextureFormat.ARGB32, false);
                    opaque.SetPixel(0, 0, Color.black); opaque.Apply();
                    foreach (var state in new[] { style.normal, style.hover, style.active, style.focused, style.onNormal, style.onHover, style.onActive, style.onFocused })
                    { state.background = opaque; state.textColor = Color.white; }
                }
                // Width is the screen width minus 12, kept between 200 and 560; a width of 400
                // gives 388, one of 150 gives 200.
                window.width = Math.Min(560, Math.Max(200, UtilityGui.Width - 12));
                window.height = Math.Min(580, Math.Max(200, UtilityGui.Height - 12));
                // Keeps the window fully on screen, pinned at 0 when it is wider than the screen.
                window.x = Mathf.Clamp(window.x, 0, Math.Max(0, UtilityGui.Width - window.width));
                window.y = Mathf.Clamp(window.y, 0, Math.Max(0, UtilityGui.Height - window.height));
                window = GUI.Window(754510, window, Draw, Text("Production and uses"), style);
                // While the mouse is over the window, the GUI is marked as using input and left
                // clicks are consumed so they do not reach the game.
                if (window.Contains(UtilityGui.Mouse)) { VFInput.onGUI = true; if (Input.GetMouseButton(0)) VFInput.UseMouseLeft(); }
            }
            finally { GUI.matrix = matrix; global::SyteTo.L10n.EndGUI(previousFont); }
        }
        private void Draw(int id)
        {
            // The close button only hides the window; the component stays attached.
            if (GUI.Button(new Rect(window.width - 30, 3, 25, 21), "×")) { selected = 0; return; }
            var title = new GUIStyle(GUI.skin.label) { fontSize = 19, wordWrap = true }; title.normal.textColor = Color.white;
            GUI.Label(new Rect(14, 32, window.width - 28, 32), ItemName(selected), title);
            GUILayout.BeginArea(new Rect(12, 70, window.width - 24, window.height - 82));
            // Both lists are recomputed on every GUI event.
            var made = Routes(selected, false); var used = Routes(selected, true);
            tab = GUILayout.Toolbar(tab, new[] { Text("Production") + " (" + made.Length + ")", Text("Uses") + " (" + used.Length + ")" });
            GUILayout.Label(Text("Reference only. These are real recipes; inspecting them does not hand-craft the item."));
            var source = LDB.items.Select(selected)?.miningFrom; if (!string.IsNullOrEmpty(source)) GUILayout.Label(Text("Collected from") + ": " + Text(source));
            scroll = GUILayout.BeginScrollView(scroll);
            // Tab 0 shows production, any other value shows uses.
            var rows = tab == 0 ? made : used;
            if (rows.Length == 0) GUILayout.Label(Text("No visible recipes. This resource may be collected directly."));
            var wrap = new GUIStyle(GUI.skin.label) { wordWrap = true, fontSize = 15 }; wrap.normal.textColor = Color.white;
            foreach (var r in rows)
            {
                GUILayout.BeginVertical(GUI.skin.box); GUILayout.BeginHorizontal();
                GUILayout.Label(Text(r.name), wrap);
                if (GUILayout.Button(Text("Pin"), GUILayout.Width(48))) RecipePins.Pin(r.ID);
                GUILayout.EndHorizontal();
                // A recipe is only marked locked when a history exists and reports it not
                // unlocked.
                bool locked = GameMain.history != null && !GameMain.history.RecipeUnlocked(r.ID);
                // TimeSpend is divided by 60 for seconds; 120 shows "2 s".
                GUILayout.Label((r.TimeSpend / 60f).ToString("0.##") + " s · " + Text("Made in") + ": " + Text(r.madeFromString) + (locked ? " · " + Text("Locked") : ""), wrap);
                GUILayout.Label(Text("Inputs") + ": " + Batch(r.Items, r.ItemCounts), wrap);
                GUILayout.Label(Text("Products") + ": " + Batch(r.Results, r.ResultCounts), wrap);
                GUILayout.EndVertical(); GUILayout.Space(5);
            }
            // The drag strip stops 35 pixels short of the right edge so it does not cover the
            // close button.
            GUILayout.EndScrollView(); GUILayout.EndArea(); GUI.DragWindow(new Rect(0, 0, window.width - 35, 28));
        }
    }

    /// <summary>Local ground ping.</summary>
    public class AstralPingPacket401
    {
        public int Schema { get; set; }
        public string Build { get; set; }
        public int PlanetId { get; set; }
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
        public int Sender { get; set; }
        public string Name { get; set; }
        public AstralPingPacket401() { }
        /// <summary>
        /// Stamps schema 401 and the current build so Valid can reject packets from other builds.
        /// </summary>
        public AstralPingPacket401(int planet, Vector3 point, int sender, string name)
        { Schema = 401; Build = MultiplayerProtocol.Build; PlanetId = planet; X = point.x; Y = point.y; Z = point.z; Sender = sender; Name = CleanName(name); }
        /// <summary>
        /// Null becomes "Player", line breaks become spaces, and names are cut to 32 characters.
        /// </summary>
        internal static string CleanName(string name) { name = (name ?? "Player").Replace('\n', ' ').Replace('\r', ' '); return name.Length > 32 ? name.Substring(0, 32) : name; }
    }
    internal static class PingNetwork
    {
        /// <summary>
        /// Concurrent so it can be filled outside the main thread; AstralPingView.Update drains it.
        /// </summary>
        internal static readonly System.Collections.Concurrent.ConcurrentQueue<AstralPingPacket401> Incoming = new System.Collections.Concurrent.ConcurrentQueue<AstralPingPacket401>();
        /// <summary>
        /// Last accepted timestamp per sender, guarded by Gate.
        /// </summary>
        private static readonly Dictionary<int, long> Last = new Dictionary<int, long>();
        private static readonly object Gate = new object();
        internal static Action<AstralPingPacket401> Sender;
        internal static Func<System.Tuple<int, string>> Identity;
        internal static bool Valid(AstralPingPacket401 packet, float radius)
        {
            // The radius check below needs a positive radius and positive planet id, plus a
            // matching schema and build.
            if (packet == null || packet.Schema != 401 || packet.Build != MultiplayerProtocol.Build || packet.PlanetId <= 0 || radius <= 0) return false;
            // Summing the coordinates lets one check catch NaN or infinity in any of them.
            double x = packet.X, y = packet.Y, z = packet.Z; if (double.IsNaN(x + y + z) || double.IsInfinity(x + y + z)) return false;
            double d = x * x + y * y + z * z;
            // Compares squared distance from the planet centre to avoid a square root. Example:
            // radius 200 accepts 190² = 36100 through 250² = 62500.
            return d >= Math.Pow(Math.Max(0, radius - 10), 2) && d <= Math.Pow(radius + 50, 2);
        }
        internal static bool AcceptRate(int sender, long now)
        { lock (Gate) { if (Last.TryGetValue(sender, out long p) && now - p < 10000000) return false; Last[sender] = now; return true; } }
        internal static void Reset()
        { while (Incoming.TryDequeue(out _)) { } lock (Gate) Last.Clear(); }
        /// <summary>
        /// Without a Sender assigned, sending does nothing.
        /// </summary>
        internal static void Send(AstralPingPacket401 packet) { Sender?.Invoke(packet); }
    }
    public sealed class AstralPingView : MonoBehaviour
    {
        private ConfigEntry<bool> pingsEnabled;
        private ConfigEntry<KeyboardShortcut> key;
        private ConfigEntry<float> volume;
        private bool armed;
        /// <summary>
        /// nextSend is the local cooldown end; shownAt is when the displayed ping appeared.
        /// </summary>
        private float nextSend, shownAt;
        private AstralPingPacket401 shown;
        private GameData world;
        private AudioSource audio;
        private AudioClip clip;
        /// <summary>
        /// Until this runs, pingsEnabled is null, and Update and OnGUI return early.
        /// </summary>
        internal void Configure(ConfigFile config)
        {
            pingsEnabled = config.Bind("Pings", "Enabled", true, "Enable local pings and optional Nebula sharing. Multiplayer requires Nebula itself on all players; the API alone is only a library.");
            key = config.Bind("Pings", "Key", new KeyboardShortcut(KeyCode.Mouse2, KeyCode.LeftAlt), "Place a ground ping immediately with Alt + middle mouse button. Exit construction mode before pinging.");
            // An Alt+G binding is rewritten to Alt+middle mouse.
            if (key.Value.MainKey == KeyCode.G && key.Value.Modifiers.Contains(KeyCode.LeftAlt)) key.Value = new KeyboardShortcut(KeyCode.Mouse2, KeyCode.LeftAlt);
            volume = config.Bind("Pings", "Volume", 0.35f, new ConfigDescription("Ping sound volume. Zero disables it.", new AcceptableValueRange<float>(0f, 1f)));
        }
        /// <summary>
        /// Intersects a ray with a sphere centred at the origin, assuming a unit direction, taking
        /// the nearest non-negative root. Example: origin (0,0,300), direction (0,0,-1), radius
        /// 200: b = -300, c = 50000, q = 40000, t = 100, point (0,0,200).
        /// </summary>
        internal static bool RayPoint(Vector3 origin, Vector3 direction, float radius, out Vector3 point)
        {
            point = Vector3.zero; double b = Vector3.Dot(origin, direction), c = origin.sqrMagnitude - (double)radius * radius, q = b * b - c;
            // If the near root is behind the origin, as from inside the sphere, the far root is
            // used.
            if (q < 0) return false; double d = Math.Sqrt(q), t = -b - d; if (t < 0) t = -b + d; if (t < 0) return false;
            point = origin + direction * (float)t; return true;
        }
        private void Update()
        {
            // A world change clears display, cooldown and queued network state.
            if (world != GameMain.data) { world = GameMain.data; shown = null; armed = false; nextSend = 0; PingNetwork.Reset(); }
            if (pingsEnabled == null || !pingsEnabled.Value || !UtilitiesPlugin.Ready || !GameMain.isRunning || GameMain.localPlanet == null || DSPGame.IsMenuDemo) { armed = false; shown = null; return; }
            while (PingNetwork.Incoming.TryDequeue(out var received)) if (received.PlanetId == GameMain.localPlanet.id) Show(received);
            // Pings expire after 8 seconds, matching the fade in OnGUI.
            if (shown != null && Time.unscaledTime - shownAt > 8) shown = null;
            if (VFInput.inputing) { armed = false; return; }
            // Any GUI focus or the one-second cooldown blocks placing.
            if (!key.Value.IsDown() || VFInput.onGUI || Time.unscaledTime < nextSend) return;
            if (GameCamera.instance != null && GameCamera.instance.isBuildMode) { UIRealtimeTip.Popup(global::SyteTo.L10n.Text("Essentials ping: exit construction mode first."), true, 0); return; }
            Camera camera = GameCamera.main; PlanetData p = GameMain.localPlanet;
            // Gas planets and planets without loaded data cannot be pinged.
            if (camera == null || p.data == null || p.type == EPlanetType.Gas) return;
            Ray ray = camera.ScreenPointToRay(Input.mousePosition);
            if (!RayPoint(ray.origin, ray.direction, p.realRadius, out Vector3 point)) return;
            // Re-projects the sphere hit onto the terrain height, lifted 0.3 along the normal.
            point = point.normalized * (p.data.QueryHeight(point.normalized) + 0.3f);
            string name = "You"; int sender = 0;
            // Without an identity provider the ping is labelled "You" with sender 0.
            var identity = PingNetwork.Identity?.Invoke(); if (identity != null) { sender = identity.Item1; name = identity.Item2; }
            var packet = new AstralPingPacket401(p.id, point, sender, name);
            // Own pings pass the same validation applied to received ones.
            if (!PingNetwork.Valid(packet, p.realRadius)) return;
            // Shows the ping locally before sending, so it appears even with no Sender.
            armed = false; nextSend = Time.unscaledTime + 1f; Show(packet); PingNetwork.Send(packet);
        }
        private void Show(AstralPingPacket401 packet)
        {
            // Zero volume still shows the ping but skips the sound.
            shown = packet; shownAt = Time.unscaledTime; if (volume.Value <= 0) return;
            if (audio == null) { audio = gameObject.AddComponent<AudioSource>(); audio.playOnAwake = false; audio.spatialBlend = 0; }
            if (clip == null)
            {
                // 5512 samples at 22050 Hz is about 0.25 s of mono audio: 880 Hz for the first 0.1
                // s, then 1320 Hz, decaying exponentially at 0.25 amplitude. It is generated once
                // and reused.
                float[] data = new float[5512];
                for (int i = 0; i < data.Length; i++) { double t = i / 22050.0, f = t < 0.1 ? 880 : 1320; data[i] = (float)(Math.Sin(2 * Math.PI * f * t) * Math.Exp(-16 * t) * 0.25); }
                clip = AudioClip.Create("Essentials ping", data.Length, 1, 22050, false); clip.SetData(data, 0);
            }
            audio.PlayOneShot(clip, volume.Value);
        }
        /// <summary>
        /// Draws a rotated white strip from a to b, restoring the GUI matrix afterwards.
        /// </summary>
        private static void Line(Vector2 a, Vector2 b, float width)
        {
            Matrix4x4 old = GUI.matrix; float angle = Mathf.Atan2(b.y - a.y, b.x - a.x) * Mathf.Rad2Deg;
            GUIUtility.RotateAroundPivot(angle, a); GUI.DrawTexture(new Rect(a.x, a.y - width * .5f, (b - a).magnitude, width), Texture2D.whiteTexture); GUI.matrix = old;
        }
        /// <summary>
        /// Scales the direction until it touches a rectangle inset 35 pixels sideways and 65
        /// vertically. Example: 1920×1080, direction (100,0): x = 925, scale 9.25, result
        /// (1885,540).
        /// </summary>
        internal static Vector2 Edge(Vector2 direction, float width, float height)
        {
            if (direction.sqrMagnitude < .01f) direction = Vector2.up;
            float x = Mathf.Max(1, width * .5f - 35), y = Mathf.Max(1, height * .5f - 65);
            float scale = Mathf.Min(x / Mathf.Max(.001f, Mathf.Abs(direction.x)), y / Mathf.Max(.001f, Mathf.Abs(direction.y)));
            return new Vector2(width * .5f, height * .5f) + direction * scale;
        }
        private void OnGUI()
        {
            var previousFont = global::SyteTo.L10n.BeginGUI();
            try {
            // Early returns still pass through finally, so the font is restored.
            if (pingsEnabled == null || !pingsEnabled.Value || !UtilitiesPlugin.Ready || !GameMain.isRunning) return;
            if (armed) GUI.Label(new Rect(Screen.width * .5f - 220, 70, 440, 30), global::SyteTo.L10n.Text("Essentials ping: left-click terrain · right-click / Esc cancels"));
            Camera camera = GameCamera.main; PlanetData p = GameMain.localPlanet;
            if (shown == null || p == null || shown.PlanetId != p.id || camera == null) return;
            float age = Time.unscaledTime - shownAt; if (age < 0 || age > 8) return;
            Vector3 point = new Vector3(shown.X, shown.Y, shown.Z), normal = point.normalized;
            // GUI y runs downward, so the screen y is flipped.
            Vector3 cp = camera.WorldToScreenPoint(point); Vector2 screen = new Vector2(cp.x, Screen.height - cp.y);
            // Visible only in front of the camera, inside the screen margins, and on the planet
            // side facing the camera.
            bool front = cp.z > 0 && screen.x > 30 && screen.x < Screen.width - 30 && screen.y > 50 && screen.y < Screen.height - 40
                && Vector3.Dot(normal, camera.transform.position - point) > 0;
            // Alpha falls over the last 2 seconds; at age 7 it is 0.5.
            Color old = GUI.color; GUI.color = new Color(.25f, .95f, 1, Mathf.Min(1, (8 - age) / 2));
            Vector2 labelAnchor = screen;
            if (front)
            {
                // Builds a tangent basis on the surface, switching axis when the normal is nearly
                // parallel to up.
                Vector3 tangent = Vector3.Cross(normal, Vector3.up).normalized;
                if (tangent.sqrMagnitude < .1f) tangent = Vector3.Cross(normal, Vector3.right).normalized;
                Vector3 bitangent = Vector3.Cross(normal, tangent).normalized;
                // Ring radius grows from 2 to 10 world units every 1.2 seconds.
                float radius = 2f + 8f * (age % 1.2f) / 1.2f;
                Vector2 last = Vector2.zero; float lastZ = 0;
                // 33 points at π/16 steps close the circle; segments with an endpoint behind the
                // camera are skipped.
                for (int i = 0; i <= 32; i++)
                {
                    float a = i * Mathf.PI / 16f;
                    Vector3 sp = camera.WorldToScreenPoint(point + (tangent * Mathf.Cos(a) + bitangent * Mathf.Sin(a)) * radius);
                    Vector2 ring = new Vector2(sp.x, Screen.height - sp.y);
                    if (i > 0 && sp.z > 0 && lastZ > 0) Line(last, ring, 2); last = ring; lastZ = sp.z;
                }
                // Three strokes form an arrow pointing down onto the ping.
                Line(screen + new Vector2(0, -24), screen, 3); Line(screen + new Vector2(-6, -7), screen, 3); Line(screen + new Vector2(6, -7), screen, 3);
            }
            else
            {
                Vector2 direction = screen - new Vector2(Screen.width * .5f, Screen.height * .5f);
                // Points behind the camera project mirrored, so the direction is flipped.
                if (cp.z < 0) direction = -direction;
                Vector2 edge = Edge(direction, Screen.width, Screen.height); labelAnchor = edge;
                Vector2 forward = direction.sqrMagnitude < .01f ? Vector2.up : direction.normalized;
                Vector2 right = new Vector2(-forward.y, forward.x);
                Line(edge - forward * 20, edge, 3); Line(edge - forward * 10 + right * 7, edge, 3); Line(edge - forward * 10 - right * 7, edge, 3);
            }
            string label = AstralPingPacket401.CleanName(shown.Name) + " · " + global::SyteTo.L10n.Text("Ping");
            var style = new GUIStyle(GUI.skin.label) { fontSize = 15, richText = false };
            // Keeps the 235×30 label inside the screen.
            GUI.Label(new Rect(Mathf.Clamp(labelAnchor.x + 14, 5, Mathf.Max(5, Screen.width - 240)), Mathf.Clamp(labelAnchor.y - 18, 5, Mathf.Max(5, Screen.height - 35)), 235, 30), label, style);
            GUI.color = old;
            } finally { global::SyteTo.L10n.EndGUI(previousFont); }
        }
        /// <summary>
        /// The clip was created at runtime, so it is destroyed with the component.
        /// </summary>
        private void OnDestroy() { if (clip != null) UnityEngine.Object.Destroy(clip); }
    }
}
