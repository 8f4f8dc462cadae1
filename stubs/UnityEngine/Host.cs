// Stand-in for the player's device and screen around Unity (UnityEngine.Input and the frame loop):
// keys and mouse for the next frame, a frame loop that runs every live MonoBehaviour, and the
// IMGUI controls of the last frame read back.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Input
    {
        internal static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();
        public static Vector3 mousePosition { get; internal set; } = new Vector3(960, 540, 0);
        public static IMECompositionMode imeCompositionMode { get; set; }
        public static bool GetKey(KeyCode k) => held.Contains(k);
        public static bool GetKeyDown(KeyCode k) => down.Contains(k);
        public static bool GetKeyUp(KeyCode k) => up.Contains(k);
        public static bool GetMouseButton(int b) => GetKey(KeyCode.Mouse0 + b);
        public static bool GetMouseButtonDown(int b) => GetKeyDown(KeyCode.Mouse0 + b);
        public static bool GetMouseButtonUp(int b) => GetKeyUp(KeyCode.Mouse0 + b);
    }

    /// <summary>What a player does and sees: the device's input, the frame loop and the screen.</summary>
    public static class Host
    {
        static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>(), holding = new HashSet<KeyCode>();
        internal static List<Control> drawing = new List<Control>();
        internal static Tuple<string, int> click;
        internal static readonly Dictionary<int, string> typed = new Dictionary<int, string>();
        internal static readonly Dictionary<int, float> slid = new Dictionary<int, float>();
        static Event nextEvent;
        /// <summary>Every control drawn in the last frame, in drawing order.</summary>
        public static IReadOnlyList<Control> Drawn { get; private set; } = new List<Control>();

        /// <summary>Presses a chord (modifiers and key) for the next frame; the keys go up after it.</summary>
        public static void Press(params KeyCode[] keys) { foreach (var k in keys) pressed.Add(k); }
        public static void Hold(KeyCode key) => holding.Add(key);
        public static void Release(KeyCode key) => holding.Remove(key);
        /// <summary>Moves the mouse to a screen point (origin bottom left, as Input reports it).</summary>
        public static void MoveMouse(float x, float y) => Input.mousePosition = new Vector3(x, y, 0);
        /// <summary>Clicks the n-th button, toggle or tab showing this text in the next frame.</summary>
        public static void Click(string text, int nth = 0) => click = Tuple.Create(text, nth);
        /// <summary>Types a value into the n-th text field of the next frame.</summary>
        public static void Type(int field, string value) => typed[field] = value;
        /// <summary>Sets the n-th slider of the next frame.</summary>
        public static void Slide(int slider, float value) => slid[slider] = value;
        /// <summary>An IMGUI mouse event (GUI coordinates, origin top left) for the next frame.</summary>
        public static void MouseEvent(EventType type, Vector2 position, int button = 0) => nextEvent = new Event { type = type, mousePosition = position, button = button };

        /// <summary>Advances time and runs one frame: Update, LateUpdate and OnGUI of every live behaviour.</summary>
        public static void Frame(float seconds = 1 / 60f)
        {
            Time.unscaledDeltaTime = seconds; Time.unscaledTime += seconds; Time.frameCount++;
            var now = new HashSet<KeyCode>(pressed.Concat(holding)); pressed.Clear();
            Input.down.Clear(); Input.down.UnionWith(now.Except(Input.held));
            Input.up.Clear(); Input.up.UnionWith(Input.held.Except(now));
            Input.held.Clear(); Input.held.UnionWith(now);
            foreach (var m in MonoBehaviour.Live()) if (!m.destroyed) m.Call("Update");
            foreach (var m in MonoBehaviour.Live()) if (!m.destroyed) m.Call("LateUpdate");
            drawing = new List<Control>();
            Event.current = nextEvent ?? new Event { type = EventType.Repaint };
            Event.current.mousePosition = nextEvent?.mousePosition ?? new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            nextEvent = null;
            foreach (var m in MonoBehaviour.Live()) if (!m.destroyed) { GUI.matrix = Matrix4x4.identity; GUI.enabled = true; m.Call("OnGUI"); }
            Drawn = drawing; click = null; typed.Clear(); slid.Clear();
        }
        public static void Frames(int count, float seconds = 1 / 60f) { for (int i = 0; i < count; i++) Frame(seconds); }
        /// <summary>The last frame's screen as text, one control per line.</summary>
        public static string Text() => string.Join("\n", Drawn.Select(c => c.ToString()));
        public static bool Shows(string text) => Drawn.Any(c => c.Text == text);
    }
}
