// Stand-in for Unity's immediate-mode GUI (UnityEngine.GUI, GUILayout, GUIStyle, GUIUtility, Event).
// Every control drawn in a frame is recorded so the screen can be read back; a click by text, a
// typed text-field value or a slider value queued through Host reaches the next OnGUI pass.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ControlKind { Window, Label, Box, Button, Toggle, Tab, Field, Slider, Texture }

    /// <summary>One control as it was drawn: its kind, text, state and where.</summary>
    public sealed class Control
    {
        public ControlKind Kind; public string Text, Window; public bool Enabled, On; public float Value; public Rect Rect; public Matrix4x4 Matrix; public Font Font;
        public override string ToString() => Kind + (Kind == ControlKind.Toggle ? (On ? " [x] " : " [ ] ") : Kind == ControlKind.Slider ? " " + Value.ToString("0.##") + " " : " ") + Text + (Enabled ? "" : " (disabled)");
    }

    public enum EventType { MouseDown = 0, MouseUp = 1, MouseDrag = 3, KeyDown = 4, Repaint = 7, Layout = 8, Used = 12 }
    public sealed class Event
    {
        public static Event current { get; internal set; } = new Event();
        public EventType type { get; set; } = EventType.Repaint;
        public int button { get; set; }
        public Vector2 mousePosition { get; set; }
        public void Use() { type = EventType.Used; }
    }

    public enum FocusType { Passive, Keyboard }
    public static class GUIUtility
    {
        public static int hotControl { get; set; }
        /// <summary>Controls keep their hint as their id, so the same control gets the same id every pass.</summary>
        public static int GetControlID(int hint, FocusType focus) => hint;
        public static void RotateAroundPivot(float angle, Vector2 pivot)
        {
            GUI.matrix = Matrix4x4.Translate(pivot) * Matrix4x4.Rotate(Quaternion.AngleAxis(angle, Vector3.forward)) * Matrix4x4.Translate(-(Vector3)pivot) * GUI.matrix;
        }
    }

    public class GUIStyleState { public Texture2D background; public Color textColor; }
    public class GUIContent { public string text; public GUIContent(string text) { this.text = text; } }
    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState(),
            onNormal = new GUIStyleState(), onHover = new GUIStyleState(), onActive = new GUIStyleState(), onFocused = new GUIStyleState();
        public int fontSize { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public RectOffset border { get; set; } = new RectOffset();
        public GUIStyle() { }
        /// <summary>
        /// Copies only these three settings, unlike Unity, whose copy constructor takes every
        /// setting, including all the style states.
        /// </summary>
        public GUIStyle(GUIStyle other) { fontSize = other.fontSize; wordWrap = other.wordWrap; richText = other.richText; }
        /// <summary>Lines of about half an em per character, wrapped at the width, 1.3 em apart.</summary>
        public float CalcHeight(GUIContent content, float width)
        {
            // Unity measures the text with the style's font; this is a fixed estimate.
            float size = fontSize > 0 ? fontSize : 13, perLine = Math.Max(1, width / (size * .5f));
            int lines = (content.text ?? "").Split('\n').Sum(l => wordWrap ? Math.Max(1, (int)Math.Ceiling(l.Length / perLine)) : 1);
            return lines * size * 1.3f;
        }
    }
    public class GUISkin { public GUIStyle window = new GUIStyle(), label = new GUIStyle(), box = new GUIStyle(); public Font font { get; set; } }
    public sealed class GUILayoutOption { internal float width; }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
        /// <summary>
        /// Get-only in this stub; Unity lets GUI.skin be assigned.
        /// </summary>
        public static GUISkin skin { get; } = new GUISkin { font = new Font("Arial") };
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        internal static string window;

        internal static Control Add(ControlKind kind, string text, Rect rect)
        {
            var c = new Control { Kind = kind, Text = text, Enabled = enabled, Rect = rect, Matrix = matrix, Window = window, Font = skin.font };
            Host.drawing.Add(c); return c;
        }
        /// <summary>True when a queued click names this control; a disabled control ignores it.</summary>
        internal static bool Clicked(Control c)
        {
            if (Host.click == null || Host.click.Item1 != c.Text) return false;
            int seen = Host.drawing.Count(x => x.Text == c.Text && (x.Kind == ControlKind.Button || x.Kind == ControlKind.Toggle || x.Kind == ControlKind.Tab)) - 1;
            if (seen != Host.click.Item2) return false;
            Host.click = null; return c.Enabled;
        }
        // The window being drawn, the one dragged by its DragWindow area, and where it was gripped.
        static int current, dragged; static Vector2 grip;
        /// <summary>
        /// The window function runs at once, inside this call, and the style is ignored. Unity
        /// calls the function later, in its own window pass, and draws with the style.
        /// </summary>
        public static Rect Window(int id, Rect rect, WindowFunction func, string title, GUIStyle style)
        {
            var e = Event.current;
            if (dragged == id && e.type == EventType.MouseDrag) { rect.position = e.mousePosition - grip; e.Use(); }
            if (dragged == id && e.type == EventType.MouseUp) { dragged = 0; e.Use(); }
            Add(ControlKind.Window, title, rect);
            var outer = window; window = title; current = id; var mouse = e.mousePosition; e.mousePosition = mouse - rect.position;
            var m = matrix;
            try { GUILayout.Reset(rect.width, rect.height); func(id); }
            finally { matrix = m; window = outer; e.mousePosition = mouse; }
            return rect;
        }
        /// <summary>A left mouse-down inside the area (window coordinates) starts dragging the window being drawn.</summary>
        public static void DragWindow(Rect area)
        {
            var e = Event.current;
            if (e.type == EventType.MouseDown && e.button == 0 && area.Contains(e.mousePosition)) { dragged = current; grip = e.mousePosition; e.Use(); }
        }
        public static void Label(Rect r, string text) => Add(ControlKind.Label, text, r);
        /// <summary>
        /// The style is ignored here; Unity draws the label with it.
        /// </summary>
        public static void Label(Rect r, string text, GUIStyle style) => Add(ControlKind.Label, text, r);
        public static void Box(Rect r, string text) => Add(ControlKind.Box, text, r);
        public static bool Button(Rect r, string text) => Clicked(Add(ControlKind.Button, text, r));
        public static void DrawTexture(Rect r, Texture t) => Add(ControlKind.Texture, t?.name, r);
        public static void DrawTextureWithTexCoords(Rect r, Texture t, Rect coords, bool alphaBlend) => Add(ControlKind.Texture, t?.name, r);
        /// <summary>
        /// Returns the scroll position unchanged and clips nothing, unlike Unity, which returns the
        /// position after the user scrolls.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scroll, Rect view) => scroll;
        public static void EndScrollView() { }
    }

    /// <summary>Automatic layout: controls stack downwards 24 units apart inside the current area.</summary>
    public static class GUILayout
    {
        static float y, width = 400;
        internal static void Reset(float w, float h) { y = 28; width = w; }
        static Rect Next(float h = 24) { var r = new Rect(10, y, width - 20, h); y += h; return r; }
        /// <summary>
        /// The width is stored but never read, so every control still takes the full layout width.
        /// Unity fixes the control at this width.
        /// </summary>
        public static GUILayoutOption Width(float w) => new GUILayoutOption { width = w };
        /// <summary>
        /// Does nothing here: controls keep stacking from the window's layout position rather than
        /// inside the given area, as they would in Unity.
        /// </summary>
        public static void BeginArea(Rect r) { }
        public static void EndArea() { }
        public static Vector2 BeginScrollView(Vector2 scroll) => scroll;
        public static void EndScrollView() { }
        /// <summary>
        /// Does nothing here, so controls still stack downwards; Unity lines them up side by side.
        /// </summary>
        public static void BeginHorizontal() { }
        public static void EndHorizontal() { }
        public static void BeginVertical(GUIStyle style) { }
        public static void EndVertical() { }
        public static void Space(float pixels) => y += pixels;
        public static void Label(string text, params GUILayoutOption[] options) => GUI.Add(ControlKind.Label, text, Next());
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Add(ControlKind.Label, text, Next());
        public static bool Button(string text, params GUILayoutOption[] options) => GUI.Clicked(GUI.Add(ControlKind.Button, text, Next()));
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
        {
            var c = GUI.Add(ControlKind.Toggle, text, Next()); c.On = value;
            if (GUI.Clicked(c)) c.On = !value;
            return c.On;
        }
        public static int Toolbar(int selected, string[] texts, params GUILayoutOption[] options) => SelectionGrid(selected, texts, texts.Length);
        public static int SelectionGrid(int selected, string[] texts, int columns, params GUILayoutOption[] options)
        {
            // Columns are ignored, and every cell shares one row rectangle. Unity wraps the texts
            // into rows of that many cells.
            var row = Next(); int result = selected;
            for (int i = 0; i < texts.Length; i++) { var c = GUI.Add(ControlKind.Tab, texts[i], row); c.On = i == selected; if (GUI.Clicked(c)) result = i; }
            return result;
        }
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options)
        {
            var c = GUI.Add(ControlKind.Field, text, Next());
            int index = Host.drawing.Count(x => x.Kind == ControlKind.Field) - 1;
            if (c.Enabled && Host.typed.TryGetValue(index, out var typed)) { Host.typed.Remove(index); text = typed.Length > maxLength ? typed.Substring(0, maxLength) : typed; }
            return text;
        }
        public static float HorizontalSlider(float value, float min, float max, params GUILayoutOption[] options)
        {
            var c = GUI.Add(ControlKind.Slider, "", Next()); c.Value = value;
            int index = Host.drawing.Count(x => x.Kind == ControlKind.Slider) - 1;
            if (c.Enabled && Host.slid.TryGetValue(index, out var v)) { Host.slid.Remove(index); value = Mathf.Clamp(v, min, max); }
            return value;
        }
    }
}
