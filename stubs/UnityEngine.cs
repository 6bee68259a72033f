// Stand-in for the game engine (namespace UnityEngine), which can't be had here. It holds only the
// members that src/, the example and the tests call: object lifetime with the engine's fake null,
// components, coroutines on unscaled time, a recorded immediate-mode GUI, and a frame loop
// (Engine) that the host drives. Nothing is rendered: the GUI's draw calls become text lines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public string name;
        public HideFlags hideFlags;

        // A destroyed object compares equal to null, as in the engine.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a.destroyed, bNull = (object)b == null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object other) { return base.Equals(other); }
        public override int GetHashCode() { return base.GetHashCode(); }

        /// <summary>
        /// Destruction takes effect at once here and OnDestroy is never sent. Unity instead
        /// destroys the object later in the current frame and calls OnDestroy.
        /// </summary>
        public static void Destroy(Object obj) { if (obj != null) obj.Kill(); }
        public static void Destroy(Object obj, float seconds) { Engine.DestroyAt(obj, Time.unscaledTime + seconds); }

        internal virtual void Kill() { destroyed = true; }

        public static Object FindObjectOfType(Type type)
        {
            Object[] all = FindObjectsOfType(type);
            return all.Length > 0 ? all[0] : null;
        }

        public static Object[] FindObjectsOfType(Type type)
        {
            var found = new List<Object>();
            foreach (GameObject go in Engine.Live())
                foreach (Component c in go.components)
                    if (type.IsInstanceOfType(c)) found.Add(c);
            return found.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; private set; }

        public GameObject(string name)
        {
            this.name = name;
            Engine.gameObjects.Add(this);
            transform = (Transform)Attach(new Transform());
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            Component c = Attach((Component)Activator.CreateInstance(type, true));
            // Start is never sent in this stub, unlike Unity, which calls it before the
            // component's first Update.
            if (c is MonoBehaviour) { Engine.Send(c, "Awake"); Engine.Send(c, "OnEnable"); }
            return c;
        }

        private Component Attach(Component c)
        {
            c.gameObject = this;
            c.name = name;
            components.Add(c);
            return c;
        }

        internal override void Kill()
        {
            foreach (Transform child in transform.children.ToArray()) child.gameObject.Kill();
            foreach (Component c in components.ToArray()) c.Kill();
            transform.parent = null;
            base.Kill();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }

        /// <summary>
        /// includeInactive is ignored because objects here have no active state, unlike Unity,
        /// where SetActive can deactivate them.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(transform, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform t, List<T> found)
        {
            foreach (Component c in t.gameObject.components) if (c is T) found.Add((T)(object)c);
            foreach (Transform child in t.children) Collect(child, found);
        }

        internal override void Kill()
        {
            gameObject.components.Remove(this);
            base.Kill();
        }
    }

    public sealed class Transform : Component
    {
        private Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        public Quaternion rotation { get; set; } = Quaternion.identity;

        public Transform parent
        {
            get { return parentTransform; }
            set
            {
                if ((object)parentTransform != null) parentTransform.children.Remove(this);
                parentTransform = value;
                if ((object)value != null) value.children.Add(this);
            }
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// This is a plain flag that sends no OnEnable or OnDisable when set, unlike Unity, where
        /// disabling an enabled MonoBehaviour calls its OnDisable.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine(this, routine);
            Engine.coroutines.Add(co);
            co.Step();
            return co;
        }

        public void StopCoroutine(Coroutine co) { co.done = true; }

        internal override void Kill()
        {
            if (enabled) Engine.Send(this, "OnDisable");
            base.Kill();
        }
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour owner;
        private readonly IEnumerator routine;
        internal float resumeAt;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; this.routine = routine; }

        internal void Step()
        {
            if (!routine.MoveNext()) { done = true; return; }
            var wait = routine.Current as WaitForSecondsRealtime;
            resumeAt = Time.unscaledTime + (wait != null ? wait.seconds : 0f);
        }
    }

    public sealed class WaitForSecondsRealtime
    {
        internal readonly float seconds;
        public WaitForSecondsRealtime(float seconds) { this.seconds = seconds; }
    }

    // The host's side of the engine, outside its surface: runs frames, presses keys, queues GUI
    // input and keeps what the last frame drew.
    public static class Engine
    {
        internal static readonly List<GameObject> gameObjects = new List<GameObject>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<KeyValuePair<Object, float>> doomed = new List<KeyValuePair<Object, float>>();
        private static int frame;
        private static KeyCode queuedKey;
        internal static KeyCode keyDown;
        private static string queuedClick;
        private static float? queuedSlider;

        /// <summary>The GUI lines recorded by the last frame's Repaint pass.</summary>
        public static readonly List<string> ScreenLines = new List<string>();
        /// <summary>The main camera's rotation as the last frame rendered it.</summary>
        public static Quaternion RenderedRotation = Quaternion.identity;

        public static void PressKey(KeyCode key) { queuedKey = key; }
        public static void Click(string text) { queuedClick = text; }
        public static void Slide(float value) { queuedSlider = value; }

        public static void RunFrame()
        {
            frame++;
            // Time advances exactly 1/60 s a frame, unlike Unity, where unscaledTime follows the
            // real clock.
            Time.unscaledTime = frame / 60f;
            keyDown = queuedKey;
            queuedKey = KeyCode.None;
            Broadcast("Update");
            foreach (Coroutine co in coroutines.ToArray())
                if (!co.done && co.owner != null && Time.unscaledTime >= co.resumeAt) co.Step();
            coroutines.RemoveAll(co => co.done || co.owner == null);
            Broadcast("LateUpdate");
            Camera cam = Camera.main;
            if (cam != null)
            {
                if (Camera.onPreCull != null) Camera.onPreCull(cam);
                RenderedRotation = cam.transform.rotation;
                if (Camera.onPostRender != null) Camera.onPostRender(cam);
            }
            if (keyDown != KeyCode.None)
            {
                // OnGUI gets no Layout event here, unlike Unity, which sends one before each other
                // GUI event.
                Event.current = new Event { type = EventType.KeyDown, keyCode = keyDown };
                Broadcast("OnGUI");
            }
            ScreenLines.Clear();
            Event.current = new Event { type = EventType.Repaint };
            Broadcast("OnGUI");
            keyDown = KeyCode.None;
            queuedClick = null;
            queuedSlider = null;
            foreach (var kv in doomed.ToArray())
                if (Time.unscaledTime >= kv.Value) { doomed.Remove(kv); Object.Destroy(kv.Key); }
        }

        internal static IEnumerable<GameObject> Live()
        {
            gameObjects.RemoveAll(go => go.destroyed);
            return gameObjects.ToArray();
        }

        internal static void DestroyAt(Object obj, float time) { doomed.Add(new KeyValuePair<Object, float>(obj, time)); }

        private static void Broadcast(string message)
        {
            foreach (GameObject go in Live())
                foreach (Component c in go.components.ToArray())
                    if (c is MonoBehaviour mb && mb.enabled && mb != null) Send(mb, message);
        }

        // Calls a message method such as Awake or Update whatever its access, as the engine does.
        internal static void Send(Component c, string message)
        {
            MethodInfo m = c.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (m != null) m.Invoke(c, null);
        }

        internal static void Record(string format, params object[] args)
        {
            if (Event.current != null && Event.current.type == EventType.Repaint)
                ScreenLines.Add(string.Format(CultureInfo.InvariantCulture, format, args));
        }

        internal static bool TakeClick(string text)
        {
            if (!GUI.enabled || queuedClick != text) return false;
            queuedClick = null;
            return true;
        }

        internal static float TakeSlider(float value, float left, float right)
        {
            if (queuedSlider == null) return value;
            value = Mathf.Clamp(queuedSlider.Value, left, right);
            queuedSlider = null;
            return value;
        }
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
    }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) { return key != KeyCode.None && key == Engine.keyDown; }
    }

    public enum KeyCode { None, Escape, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12 }

    public enum CursorLockMode { None, Locked }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Screen
    {
        /// <summary>
        /// The size is fixed, unlike Unity, which reports the actual screen or window.
        /// </summary>
        public static int width { get { return 1920; } }
        public static int height { get { return 1080; } }
    }

    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull;
        public static CameraCallback onPostRender;
        /// <summary>
        /// This returns the first Camera found, with no tag check. Unity's Camera.main is the first
        /// enabled camera tagged MainCamera.
        /// </summary>
        public static Camera main { get { return (Camera)FindObjectOfType(typeof(Camera)); } }
    }

    public sealed class Light : Behaviour { }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
    }

    public sealed class AudioClip : Object
    {
        private float[] samples;
        private int frequency;

        public float length { get { return samples.Length / (float)frequency; } }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, samples = new float[lengthSamples * channels], frequency = frequency };
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, samples, offsetSamples, Math.Min(data.Length, samples.Length - offsetSamples));
            return true;
        }

        internal float Peak()
        {
            float peak = 0f;
            foreach (float s in samples) peak = Math.Max(peak, Math.Abs(s));
            return peak;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float spatialBlend;
        public float volume = 1f;

        public void Play()
        {
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "sound: {0}, {1:0.##} s, peak {2:0.##}, volume {3:0.##}",
                clip.name, clip.length, clip.Peak(), volume));
        }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public sealed class Texture2D : Texture
    {
        private static Texture2D white;
        private Color32[] pixels;
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null)
                {
                    white = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                    white.pixels[0] = new Color32(255, 255, 255, 255);
                }
                return white;
            }
        }

        public void SetPixels32(Color32[] colors) { Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length)); }
        public void Apply() { }
    }

    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Clamp }
    public enum FilterMode { Bilinear }
    public enum HideFlags { None, HideAndDontSave }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrderAttribute : Attribute
    {
        /// <summary>
        /// The order is ignored, so behaviours get messages in the order their objects were made.
        /// Unity sorts scripts by this value.
        /// </summary>
        public DefaultExecutionOrderAttribute(int order) { }
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public static float Abs(float f) { return Math.Abs(f); }
        public static float Sin(float f) { return (float)Math.Sin(f); }
        public static float Exp(float f) { return (float)Math.Exp(f); }
        public static float Sqrt(float f) { return (float)Math.Sqrt(f); }
        public static float Ceil(float f) { return (float)Math.Ceiling(f); }
        public static float Min(float a, float b) { return a < b ? a : b; }
        public static float Max(float a, float b) { return a > b ? a : b; }
        public static int Max(int a, int b) { return a > b ? a : b; }
        public static float Clamp(float v, float min, float max) { return v < min ? min : v > max ? max : v; }
        public static int Clamp(int v, int min, int max) { return v < min ? min : v > max ? max : v; }
        public static float Clamp01(float v) { return Clamp(v, 0f, 1f); }
        public static float Repeat(float t, float length) { return Clamp(t - (float)Math.Floor(t / length) * length, 0f, length); }
        public static float Lerp(float a, float b, float t) { return a + (b - a) * Clamp01(t); }

        public static float SmoothStep(float from, float to, float t)
        {
            t = Clamp01(t);
            t = t * t * (3f - 2f * t);
            return from + (to - from) * t;
        }

        private static readonly int[] perm = Permutation();

        private static int[] Permutation()
        {
            var rng = new System.Random(1);
            var p = new int[512];
            for (int i = 0; i < 256; i++) p[i] = i;
            for (int i = 255; i > 0; i--) { int j = rng.Next(i + 1); int t = p[i]; p[i] = p[j]; p[j] = t; }
            for (int i = 0; i < 256; i++) p[256 + i] = p[i];
            return p;
        }

        private static float Grad(int hash, float x, float y) { return ((hash & 1) == 0 ? x : -x) + ((hash & 2) == 0 ? y : -y); }
        private static float Fade(float t) { return t * t * t * (t * (t * 6f - 15f) + 10f); }

        // Gradient noise: smooth in x and y, 0..1.
        public static float PerlinNoise(float x, float y)
        {
            int xi = (int)Math.Floor(x), yi = (int)Math.Floor(y);
            float xf = x - xi, yf = y - yi;
            xi &= 255;
            yi &= 255;
            float u = Fade(xf), v = Fade(yf);
            float bottom = Lerp(Grad(perm[perm[xi] + yi], xf, yf), Grad(perm[perm[xi + 1] + yi], xf - 1f, yf), u);
            float top = Lerp(Grad(perm[perm[xi] + yi + 1], xf, yf - 1f), Grad(perm[perm[xi + 1] + yi + 1], xf - 1f, yf - 1f), u);
            return Clamp01((Lerp(bottom, top, v) + 1f) / 2f);
        }
    }

    public static class Random
    {
        private static readonly System.Random rng = new System.Random();
        public static int Range(int min, int max) { return max > min ? rng.Next(min, max) : min; }
        public static float Range(float min, float max) { return min + (float)rng.NextDouble() * (max - min); }
        public static float value { get { return (float)rng.NextDouble(); } }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public static readonly Quaternion identity = new Quaternion(0f, 0f, 0f, 1f);

        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        // Degrees, applied z first, then x, then y.
        public static Quaternion Euler(float x, float y, float z)
        {
            return Axis(0f, 1f, 0f, y) * Axis(1f, 0f, 0f, x) * Axis(0f, 0f, 1f, z);
        }

        private static Quaternion Axis(float ax, float ay, float az, float degrees)
        {
            double half = degrees * Math.PI / 360.0;
            float s = (float)Math.Sin(half);
            return new Quaternion(ax * s, ay * s, az * s, (float)Math.Cos(half));
        }

        public static Quaternion operator *(Quaternion a, Quaternion b)
        {
            return new Quaternion(
                a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
                a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
                a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
                a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        }

        /// <summary>For the host: the roll about z in degrees, 0..360.</summary>
        public float Roll
        {
            get
            {
                double deg = Math.Atan2(2.0 * (x * y + w * z), w * w - x * x + y * y - z * z) * 180.0 / Math.PI;
                return (float)Math.Round((deg + 360.0) % 360.0, 2) % 360f;
            }
        }
    }

    public struct Matrix4x4
    {
        public Vector3 scale;
        public static Matrix4x4 Scale(Vector3 v) { return new Matrix4x4 { scale = v }; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static implicit operator Color32(Color c)
        {
            return new Color32(ToByte(c.r), ToByte(c.g), ToByte(c.b), ToByte(c.a));
        }

        private static byte ToByte(float f) { return (byte)Math.Round(Mathf.Clamp01(f) * 255f); }
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public enum EventType { KeyDown, Repaint, Used }

    public sealed class Event
    {
        public static Event current { get; internal set; }
        public EventType type;
        public KeyCode keyCode;
        public void Use() { type = EventType.Used; }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
        /// <summary>
        /// depth is stored but never read, unlike Unity, where it orders the OnGUI calls of
        /// different scripts.
        /// </summary>
        public static int depth { get; set; }
        /// <summary>
        /// GUI.matrix is stored but not applied, so DrawTexture records its rect unscaled. In Unity
        /// the matrix transforms all GUI drawing.
        /// </summary>
        public static Matrix4x4 matrix { get; set; }
        public static bool enabled { get; set; } = true;
        public static Color color { get; set; } = new Color(1f, 1f, 1f, 1f);

        public static void DrawTexture(Rect r, Texture image)
        {
            Color c = color;
            Engine.Record("texture {0}x{1} at ({2:0}, {3:0}, {4:0}, {5:0}) color ({6:0.##}, {7:0.##}, {8:0.##}, {9:0.##})",
                image.width, image.height, r.x, r.y, r.width, r.height, c.r, c.g, c.b, c.a);
        }

        /// <summary>
        /// This does nothing, unlike Unity, where it lets the user drag the window by that area.
        /// </summary>
        public static void DragWindow(Rect position) { }
    }

    public sealed class GUILayoutOption { }

    public static class GUILayout
    {
        public static Rect Window(int id, Rect rect, GUI.WindowFunction func, string title, params GUILayoutOption[] options)
        {
            Engine.Record("window: {0}", title);
            func(id);
            return rect;
        }

        public static void Label(string text) { Engine.Record("label: {0}", text); }

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            Engine.Record(GUI.enabled ? "button: {0}" : "button (disabled): {0}", text);
            return Engine.TakeClick(text);
        }

        public static int SelectionGrid(int selected, string[] texts, int xCount)
        {
            var items = new string[texts.Length];
            for (int i = 0; i < texts.Length; i++) items[i] = i == selected ? "[" + texts[i] + "]" : texts[i];
            Engine.Record("choices: {0}", string.Join(" | ", items));
            for (int i = 0; i < texts.Length; i++) if (Engine.TakeClick(texts[i])) return i;
            return selected;
        }

        public static float HorizontalSlider(float value, float leftValue, float rightValue)
        {
            Engine.Record("slider: {0:0.##} ({1}..{2})", value, leftValue, rightValue);
            return Engine.TakeSlider(value, leftValue, rightValue);
        }

        /// <summary>
        /// Spacing, grouping and size options change nothing here, unlike Unity's layout; only each
        /// control's text and state are recorded.
        /// </summary>
        public static void Space(float pixels) { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static GUILayoutOption Width(float width) { return new GUILayoutOption(); }
        public static GUILayoutOption Height(float height) { return new GUILayoutOption(); }
    }
}
