// Stand-in for Unity's object model (UnityEngine): objects, GameObjects, components, transforms
// and MonoBehaviour with the engine's calls, plus the engine's settings classes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public string name { get; set; } = "";
        /// <summary>Unity's "destroyed equals null".</summary>
        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, null) || a.destroyed ? ReferenceEquals(b, null) || b.destroyed : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => base.GetHashCode();
        /// <summary>
        /// Takes effect at once, so the object equals null as soon as this returns; Unity defers
        /// destruction to the end of the current frame.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (o == null) return;
            if (o is GameObject go) { foreach (var t in go.transform.children.ToArray()) Destroy(t.gameObject); foreach (var c in go.components.Skip(1).ToArray()) Destroy(c); go.transform.SetParent(null); GameObject.All.Remove(go); }
            else if (o is Component c) { c.gameObject.components.Remove(c); if (c is MonoBehaviour m) m.Call("OnDestroy"); }
            o.destroyed = true;
        }
        public static T[] FindObjectsOfType<T>() where T : Object => GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<T>().ToArray();
        /// <summary>Clones the component's GameObject and its children; returns the clone's component.</summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            // Any original that is not a component, such as a GameObject, throws here, while Unity
            // clones it.
            var c = original as Component; if (c == null) throw new NotSupportedException("Instantiate of " + typeof(T));
            var copy = Clone(c.gameObject, parent);
            return (T)(Object)copy.components[c.gameObject.components.IndexOf(c)];
        }
        static GameObject Clone(GameObject source, Transform parent)
        {
            var go = new GameObject(source.name, source.transform is RectTransform ? new[] { typeof(RectTransform) } : new Type[0]);
            var t = go.transform; var st = source.transform;
            t.localPosition = st.localPosition; t.localRotation = st.localRotation; t.localScale = st.localScale;
            if (t is RectTransform r && st is RectTransform sr) { r.anchorMin = sr.anchorMin; r.anchorMax = sr.anchorMax; r.pivot = sr.pivot; r.sizeDelta = sr.sizeDelta; }
            // Fields are copied shallowly and no Awake or OnEnable runs on the clone; Unity remaps
            // references into the cloned hierarchy and wakes its active behaviours.
            foreach (var c in source.components.Skip(1)) { var k = (Component)typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(c, null); k.gameObject = go; go.components.Add(k); }
            go.layer = source.layer; go.activeSelf = source.activeSelf;
            t.SetParent(parent, false);
            foreach (var child in st.children) Clone(child.gameObject, t);
            return go;
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        public int layer { get; set; }
        public bool activeSelf { get; internal set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public Transform transform => (Transform)components[0];
        public GameObject(string name = "GameObject", params Type[] types)
        {
            this.name = name;
            var t = (Transform)Activator.CreateInstance(types.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            t.gameObject = this; components.Add(t); All.Add(this);
            foreach (var type in types) if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }
        /// <summary>
        /// Only sets the flag; Unity also calls OnEnable or OnDisable on the affected behaviours.
        /// </summary>
        public void SetActive(bool value) { activeSelf = value; }
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type); c.gameObject = this; components.Add(c);
            // Awake runs even on an inactive object, where Unity waits for activation; Start is
            // never called, as Host.Frame runs only Update, LateUpdate and OnGUI.
            if (c is MonoBehaviour m) { m.Call("Awake"); if (m.enabled && activeInHierarchy) m.Call("OnEnable"); }
            return c;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public T GetComponent<T>() => transform.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public new string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() { foreach (var c in gameObject.components) if (c is T t) return t; return default; }
        public T[] GetComponents<T>() => gameObject.components.OfType<T>().ToArray();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>(); Collect(transform, includeInactive, found); return found.ToArray();
        }
        static void Collect<T>(Transform t, bool inactive, List<T> found)
        {
            if (!inactive && !t.gameObject.activeSelf) return;
            found.AddRange(t.gameObject.components.OfType<T>());
            foreach (var child in t.children) Collect(child, inactive, found);
        }
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T GetComponentInParent<T>() { for (var t = transform; t != null; t = t.parent) { var c = t.GetComponent<T>(); if (c != null) return c; } return default; }
    }

    /// <summary>
    /// Setting enabled calls neither OnEnable nor OnDisable here, unlike Unity.
    /// </summary>
    public class Behaviour : Component { public bool enabled { get; set; } = true; }

    public class MonoBehaviour : Behaviour
    {
        internal void Call(string method)
        {
            for (var t = GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) { try { m.Invoke(this, null); } catch (TargetInvocationException e) { Debug.LogException(e.InnerException); } return; }
            }
        }
        /// <summary>Live, enabled behaviours on active objects, in creation order.</summary>
        internal static MonoBehaviour[] Live() => GameObject.All.ToArray().Where(g => g.activeInHierarchy).SelectMany(g => g.components.ToArray()).OfType<MonoBehaviour>().Where(m => m.enabled && !m.destroyed).ToArray();
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public void SetParent(Transform p) => SetParent(p, true);
        /// <summary>
        /// worldPositionStays is ignored: local values are kept, so the world pose moves with the
        /// new parent; Unity with true, the one-argument default, keeps the world pose.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            parent?.children.Remove(this); parent = p; p?.children.Add(this);
        }
        public void SetAsLastSibling() { if (parent == null) return; parent.children.Remove(this); parent.children.Add(this); }
        /// <summary>
        /// Matches a direct child by exact name only; Unity also accepts a slash-separated path
        /// down the hierarchy.
        /// </summary>
        public Transform Find(string n) => children.FirstOrDefault(c => c.name == n);
        public Vector3 position
        {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }
        Vector3 LocalToParent(Vector3 p) => localPosition + localRotation * new Vector3(p.x * localScale.x, p.y * localScale.y, p.z * localScale.z);
        public Vector3 TransformPoint(Vector3 p) { var v = LocalToParent(p); return parent == null ? v : parent.TransformPoint(v); }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var v = parent == null ? p : parent.InverseTransformPoint(p);
            v = Quaternion.Inverse(localRotation) * (v - localPosition);
            return new Vector3(v.x / localScale.x, v.y / localScale.y, v.z / localScale.z);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(.5f, .5f);
        public Vector2 anchorMax { get; set; } = new Vector2(.5f, .5f);
        public Vector2 pivot { get; set; } = new Vector2(.5f, .5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100, 100);
        /// <summary>Anchors are not laid out: the anchored position is the local position.</summary>
        public Vector2 anchoredPosition { get => localPosition; set => localPosition = new Vector3(value.x, value.y, localPosition.z); }
        /// <summary>
        /// Plain stored values; Unity derives them from anchors, anchoredPosition and sizeDelta.
        /// </summary>
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        /// <summary>
        /// Size is sizeDelta alone; Unity adds the parent's size scaled by anchorMax minus
        /// anchorMin.
        /// </summary>
        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);
    }

    public static class Debug
    {
        public static void Log(object m) => Console.WriteLine(m);
        public static void LogWarning(object m) => Console.WriteLine("[Warning] " + m);
        public static void LogError(object m) => Console.WriteLine("[Error] " + m);
        public static void LogException(Exception e) => Console.WriteLine("[Exception] " + e);
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; } = 1 / 60f;
        public static float time => unscaledTime;
        public static float deltaTime => unscaledDeltaTime;
        public static int frameCount { get; internal set; }
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static bool fullScreen { get; set; } = true;
        public static void SetResolution(int w, int h, bool full) { width = w; height = h; fullScreen = full; }
    }

    public static class Application { public static int targetFrameRate { get; set; } = -1; }

    public enum ShadowQuality { Disable, HardOnly, All }
    public enum AnisotropicFiltering { Disable, Enable, ForceEnable }
    public static class QualitySettings
    {
        public static int globalTextureMipmapLimit { get; set; }
        public static int antiAliasing { get; set; } = 2;
        public static AnisotropicFiltering anisotropicFiltering { get; set; } = AnisotropicFiltering.Enable;
        public static float lodBias { get; set; } = 1f;
        public static float shadowDistance { get; set; } = 150f;
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static int vSyncCount { get; set; } = 1;
    }

    /// <summary>
    /// Always Null, the value Unity reports only when running without graphics.
    /// </summary>
    public static class SystemInfo { public static Rendering.GraphicsDeviceType graphicsDeviceType => Rendering.GraphicsDeviceType.Null; }

    /// <summary>A perspective camera looking along its transform's forward axis.</summary>
    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        float Half => Mathf.Tan(fieldOfView * .5f * Mathf.Deg2Rad);
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            var local = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            float aspect = (float)Screen.width / Screen.height, d = Math.Abs(local.z) < 1e-6f ? 1e-6f : local.z;
            return new Vector3((local.x / (d * Half * aspect) + 1) * .5f * Screen.width, (local.y / (d * Half) + 1) * .5f * Screen.height, local.z);
        }
        public Ray ScreenPointToRay(Vector3 screen)
        {
            float aspect = (float)Screen.width / Screen.height;
            var local = new Vector3((screen.x / Screen.width * 2 - 1) * Half * aspect, (screen.y / Screen.height * 2 - 1) * Half, 1);
            // The ray starts at the camera's position, while Unity starts it on the near clipping
            // plane.
            return new Ray(transform.position, transform.rotation * local);
        }
    }

    public class Canvas : Behaviour { }
    public class Renderer : Component
    {
        public bool forceRenderingOff { get; set; }
        /// <summary>
        /// A fixed one-unit box at the transform's position; Unity computes world bounds from the
        /// rendered geometry.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position, Vector3.one);
    }
    public class ParticleSystemRenderer : Renderer { }

    public class AudioClip : Object
    {
        public int samples { get; private set; }
        internal float[] data;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => new AudioClip { name = name, samples = lengthSamples, data = new float[lengthSamples * channels] };
        public bool SetData(float[] values, int offset) { Array.Copy(values, 0, data, offset, Math.Min(values.Length, data.Length - offset)); return true; }
    }
    public class AudioSource : Behaviour
    {
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        /// <summary>Every clip played, with its volume, in order.</summary>
        public readonly List<KeyValuePair<AudioClip, float>> Played = new List<KeyValuePair<AudioClip, float>>();
        public void PlayOneShot(AudioClip clip, float volume) => Played.Add(new KeyValuePair<AudioClip, float>(clip, volume));
    }

    public class Texture : Object { public int width { get; protected set; } public int height { get; protected set; } }
    public enum TextureFormat { ARGB32 = 5, RGBA32 = 4 }
    public class Texture2D : Texture
    {
        readonly Color[] pixels;
        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = true) { this.width = width; this.height = height; pixels = new Color[width * height]; }
        static Texture2D white;
        public static Texture2D whiteTexture { get { if (white == null) { white = new Texture2D(4, 4); for (int i = 0; i < 16; i++) white.pixels[i] = Color.white; } return white; } }
        public void SetPixel(int x, int y, Color c) => pixels[y * width + x] = c;
        public void SetPixels(Color[] c) => Array.Copy(c, pixels, Math.Min(c.Length, pixels.Length));
        public void Apply() { }
    }
    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect textureRect { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, textureRect = rect };
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    /// <summary>
    /// Fonts know which characters they draw: a built-in font draws Latin text; a font made from an
    /// installed OS font with a CJK name draws Han characters too.
    /// </summary>
    public class Font : Object
    {
        internal static readonly List<Font> Loaded = new List<Font>();
        /// <summary>The fonts this machine has installed, as the OS reports them.</summary>
        public static readonly List<string> Installed = new List<string>();
        public bool dynamic { get; private set; }
        bool cjk;
        public Font(string name) { this.name = name; Loaded.Add(this); }
        public static string[] GetOSInstalledFontNames() => Installed.ToArray();
        public static Font CreateDynamicFontFromOSFont(string[] names, int size)
        {
            var n = names.FirstOrDefault(x => Installed.Contains(x, StringComparer.OrdinalIgnoreCase));
            return n == null ? null : new Font(n) { dynamic = true, cjk = n.IndexOf("CJK", StringComparison.OrdinalIgnoreCase) >= 0 || new[] { "YaHei", "SimHei", "SimSun", "Han", "SC", "Unicode", "JhengHei" }.Any(k => n.Contains(k)) };
        }
        public bool HasCharacter(char c) => c < 0x2000 || (cjk && c >= 0x2E80);
    }

    public static class Resources
    {
        /// <summary>
        /// Only fonts and components of listed GameObjects appear; Unity also returns GameObjects,
        /// textures, sprites and other loaded objects.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Font.Loaded.OfType<T>().Concat(GameObject.All.SelectMany(g => g.components).OfType<T>()).ToArray();
    }

    public enum IMECompositionMode { Auto, On, Off }
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2
    }
}

namespace UnityEngine.Rendering { public enum GraphicsDeviceType { Null = 4, OpenGLCore = 17, Direct3D11 = 2, Vulkan = 21 } }
namespace UnityEngine.SceneManagement { public static class SceneManager { } }
