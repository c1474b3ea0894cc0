// Stand-in for the game engine (Unity): the object model, transforms, maths, time, textures, fonts,
// canvases and the camera - only what src/ calls. Not the engine: there is no rendering and no layout
// pass. StandIn.Engine (StandIn.cs) drives its loop.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool m_Destroyed;

        public Object() { StandIn.Engine.Live.Add(this); }

        public virtual string name { get; set; }

        internal static bool Dead(Object o) => ReferenceEquals(o, null) || o.m_Destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : !Dead(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);

        /// <summary>
        /// Destruction happens at once, with OnDisable and OnDestroy run inside the call; Unity
        /// defers Destroy to the end of the frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (Dead(obj)) return;
            if (obj is GameObject go) go.Kill();
            else if (obj is Component c) c.Kill();
            else obj.m_Destroyed = true;
        }

        public static void DestroyImmediate(Object obj) => Destroy(obj);

        /// <summary>
        /// Does nothing, since there are no scene loads here; Unity moves the object into a scene
        /// kept across loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        // Copies the whole object tree of the original; references into that tree point at the copies.
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            GameObject src = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject copy = CloneTree(src, map);
            copy.name = src.name + "(Clone)";
            foreach (var pair in map)
                if (pair.Key is Component from) CopyFields(from, (Component)pair.Value, map);
            copy.transform.SetParent(parent, false);
            if (copy.activeInHierarchy) copy.Activate();
            return (T)map[original];
        }

        private static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name) { m_Active = src.m_Active };
            map[src] = go;
            foreach (var c in src.m_Components)
                map[c] = go.AddComponentNoWake(c.GetType());
            foreach (var child in src.transform.m_Children)
                CloneTree(child.gameObject, map).transform.SetParent(go.transform, false);
            return go;
        }

        private static readonly HashSet<Type> BaseTypes = new() { typeof(Component), typeof(MonoBehaviour), typeof(Transform) };

        /// <summary>
        /// Every instance field is copied, private and non-serialized ones too, and lists and other
        /// reference values are shared with the original rather than cloned; Unity clones only
        /// serialized fields. UnityEvents start empty on the copy, where Unity keeps their
        /// persistent listeners.
        /// </summary>
        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            if (from is Transform ft)
            {
                to.transform.position = ft.position;
                to.transform.localScale = ft.localScale;
            }
            for (Type t = from.GetType(); !BaseTypes.Contains(t); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object v = f.GetValue(from);
                    if (v is Object o && map.TryGetValue(o, out Object copy)) v = copy;
                    else if (v is Events.UnityEventBase) v = Activator.CreateInstance(f.FieldType);
                    f.SetValue(to, v);
                }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new();
        internal bool m_Active = true;

        public GameObject(string name) : this(name, Type.EmptyTypes) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            m_Components.Add(new Transform { m_GameObject = this });
            foreach (var t in components) AddComponent(t);
        }

        public Transform transform => m_Components[0] as Transform;
        public bool activeSelf => m_Active;
        public bool activeInHierarchy => m_Active && (transform.m_Parent == null || transform.m_Parent.gameObject.activeInHierarchy);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = AddComponentNoWake(type);
            if (c is MonoBehaviour && activeInHierarchy) Activate();
            return c;
        }

        internal Component AddComponentNoWake(Type type)
        {
            if (type == typeof(Transform)) return transform;
            if (type == typeof(RectTransform))
            {
                if (transform is RectTransform rt) return rt;
                var old = transform;
                var nt = new RectTransform { m_GameObject = this, m_Parent = old.m_Parent, position = old.position, localScale = old.localScale };
                nt.m_Children.AddRange(old.m_Children);
                foreach (var child in nt.m_Children) child.m_Parent = nt;
                if (old.m_Parent != null) old.m_Parent.m_Children[old.m_Parent.m_Children.IndexOf(old)] = nt;
                m_Components[0] = nt;
                old.m_Destroyed = true;
                return nt;
            }
            // Canvases and UI graphics require a RectTransform, as in the engine.
            if (typeof(Canvas).IsAssignableFrom(type) || typeof(UI.Graphic).IsAssignableFrom(type)) AddComponentNoWake(typeof(RectTransform));
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_GameObject = this;
            m_Components.Add(c);
            return c;
        }

        public T GetComponent<T>() => m_Components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>(false).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            Tree(includeInactive).SelectMany(g => g.m_Components.OfType<T>()).ToArray();

        /// <summary>
        /// Inactive parents are searched too; Unity's GetComponentInParent&lt;T&gt;() skips
        /// inactive objects by default.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.m_Parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        public void SetActive(bool value)
        {
            if (m_Active == value) return;
            bool was = activeInHierarchy;
            m_Active = value;
            if (was && !activeInHierarchy) Deactivate();
            else if (!was && activeInHierarchy) Activate();
        }

        internal IEnumerable<GameObject> Tree(bool includeInactive = true)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (var child in transform.m_Children.ToArray())
                foreach (var g in child.gameObject.Tree(includeInactive)) yield return g;
        }

        // Awake (once) and OnEnable for every behaviour in the active part of the tree.
        internal void Activate()
        {
            foreach (var go in Tree(false))
                foreach (var b in go.m_Components.OfType<MonoBehaviour>().ToArray())
                {
                    if (b.m_Destroyed || !go.activeInHierarchy) continue;
                    if (!b.m_Awake) { b.m_Awake = true; b.Send("Awake"); }
                    if (!b.m_Enabled && !b.m_Destroyed) { b.m_Enabled = true; b.Send("OnEnable"); }
                }
        }

        internal void Deactivate()
        {
            foreach (var go in Tree())
                foreach (var b in go.m_Components.OfType<MonoBehaviour>().ToArray())
                    if (b.m_Enabled) { b.m_Enabled = false; b.Send("OnDisable"); }
        }

        internal void Kill()
        {
            if (m_Destroyed) return;
            Deactivate();
            var tree = Tree().ToList();
            foreach (var go in tree)
                foreach (var c in go.m_Components.ToArray()) c.Kill();
            foreach (var go in tree) go.m_Destroyed = true;
            transform.m_Parent?.m_Children.Remove(transform);
        }
    }

    public class Component : Object
    {
        internal GameObject m_GameObject;

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject.transform;
        public override string name { get => m_GameObject.name; set => m_GameObject.name = value; }

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>();

        internal virtual void Kill()
        {
            if (m_Destroyed) return;
            if (this is MonoBehaviour b)
            {
                if (b.m_Enabled) { b.m_Enabled = false; b.Send("OnDisable"); }
                if (b.m_Awake) b.Send("OnDestroy");
            }
            m_Destroyed = true;
            // A Transform destroyed on its own is marked destroyed but stays on its GameObject;
            // Unity refuses to destroy a Transform.
            if (!(this is Transform)) m_GameObject.m_Components.Remove(this);
        }
    }

    public class MonoBehaviour : Component
    {
        internal bool m_Awake, m_Enabled;
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new();

        // Engine messages are private methods found by name, as the engine finds them.
        internal void Send(string message)
        {
            var key = (GetType(), message);
            if (!Messages.TryGetValue(key, out var m))
            {
                for (Type t = GetType(); m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                Messages[key] = m;
            }
            // An exception from a message reaches the caller and stops the rest of that pass;
            // Unity logs it and goes on. Unlike Unity, no Start message is sent before the first
            // Update.
            m?.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
        }
    }

    public class Transform : Component
    {
        internal Transform m_Parent;
        internal readonly List<Transform> m_Children = new();

        /// <summary>
        /// One world position with no local space: moving a parent does not move its children, and
        /// SetParent ignores worldPositionStays.
        /// </summary>
        public Vector3 position { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get => m_Parent; set => SetParent(value); }

        public void SetParent(Transform parent, bool worldPositionStays = true)
        {
            bool was = gameObject.activeInHierarchy;
            m_Parent?.m_Children.Remove(this);
            m_Parent = parent;
            parent?.m_Children.Add(this);
            if (was && !gameObject.activeInHierarchy) gameObject.Deactivate();
            else if (!was && gameObject.activeInHierarchy) gameObject.Activate();
        }

        /// <summary>
        /// Searches direct children only, by exact name; Unity's Find also takes paths such as
        /// "a/b".
        /// </summary>
        public Transform Find(string n) => m_Children.FirstOrDefault(c => c.name == n);

        public void SetAsLastSibling()
        {
            if (m_Parent == null) return;
            m_Parent.m_Children.Remove(this);
            m_Parent.m_Children.Add(this);
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; }
        public Vector2 anchoredPosition { get; set; }

        // There is no layout pass: the rect's size is sizeDelta.
        public Rect rect => new(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { Vector2 max = offsetMax; sizeDelta = max - value; anchoredPosition = value + Vector2.Scale(sizeDelta, pivot); }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { Vector2 min = offsetMin; sizeDelta = value - min; anchoredPosition = min + Vector2.Scale(sizeDelta, pivot); }
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new(0f, 0f);
        public static Vector2 one => new(1f, 1f);
        public static Vector2 Scale(Vector2 a, Vector2 b) => new(a.x * b.x, a.y * b.y);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new(a.x * d, a.y * d);
        public static implicit operator Vector2(Vector3 v) => new(v.x, v.y);
        public static implicit operator Vector3(Vector2 v) => new(v.x, v.y, 0f);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new(0f, 0f, 0f);
        public static Vector3 one => new(1f, 1f, 1f);
        public static Vector3 up => new(0f, 1f, 0f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public static Vector4 zero => default;
        /// <summary>
        /// Exact comparison; Unity's Vector4 == treats vectors within a small epsilon as equal.
        /// </summary>
        public static bool operator ==(Vector4 a, Vector4 b) => a.x == b.x && a.y == b.y && a.z == b.z && a.w == b.w;
        public static bool operator !=(Vector4 a, Vector4 b) => !(a == b);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1f, 1f, 1f);
        public static Color black => new(0f, 0f, 0f);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public static class Mathf
    {
        public static float Abs(float f) => Math.Abs(f);
        public static int Abs(int i) => Math.Abs(i);
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Log10(float f) => (float)Math.Log10(f);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static float InverseLerp(float a, float b, float v) => a != b ? Clamp01((v - a) / (b - a)) : 0f;
        public static float MoveTowards(float current, float target, float maxDelta) =>
            Math.Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Application
    {
        /// <summary>
        /// Settable here so the host can choose batch mode; in Unity it is read-only.
        /// </summary>
        public static bool isBatchMode { get; set; }
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Settable here as a host control; in Unity it is read-only and reports the real device.
        /// </summary>
        public static Rendering.GraphicsDeviceType graphicsDeviceType { get; set; } = Rendering.GraphicsDeviceType.Vulkan;
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }

    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    public class Texture2D : Object
    {
        private static Texture2D s_White;
        private Color[] m_Pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            m_Pixels = new Color[width * height];
        }

        public int width { get; }
        public int height { get; }
        public FilterMode filterMode { get; set; }

        public static Texture2D whiteTexture
        {
            get
            {
                if (s_White == null)
                {
                    s_White = new Texture2D(4, 4, TextureFormat.RGBA32, false);
                    s_White.SetPixels(Enumerable.Repeat(Color.white, 16).ToArray());
                }
                return s_White;
            }
        }

        /// <summary>
        /// Takes an array of any length; Unity requires at least width * height colors.
        /// </summary>
        public void SetPixels(Color[] colors) => m_Pixels = (Color[])colors.Clone();
        public Color[] GetPixels() => (Color[])m_Pixels.Clone();
        /// <summary>
        /// Does nothing, as there is no GPU; Unity uploads the pixels here.
        /// </summary>
        public void Apply() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        /// <summary>
        /// Always zero, and Create ignores rect and pivot; a Unity sprite keeps the border, rect
        /// and pivot it was made with.
        /// </summary>
        public Vector4 border => Vector4.zero;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new() { texture = texture };
    }

    public class Font : Object
    {
        /// <summary>
        /// Always empty, so no OS font is ever found; Unity lists the installed fonts.
        /// </summary>
        public static string[] GetOSInstalledFontNames() => Array.Empty<string>();
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new() { name = fontname };
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            StandIn.Engine.Live.OfType<T>().Where(o => !o.m_Destroyed).ToArray();

        public static T GetBuiltinResource<T>(string path) where T : Object =>
            typeof(T) == typeof(Font) ? (T)(Object)new Font { name = path } : null;
    }

    public class Canvas : Component
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public Camera worldCamera { get; set; }

        public Canvas rootCanvas
        {
            get
            {
                Canvas top = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                    top = t.GetComponent<Canvas>() ?? top;
                return top;
            }
        }
    }

    public class CanvasRenderer : Component { }

    // A 1920x1080 screen; the camera looks along +z from its position.
    public class Camera : Component
    {
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 d = position - transform.position;
            return new Vector3(960f + 1000f * d.x / d.z, 540f + 1000f * d.y / d.z, d.z);
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// Ignores rect and cam and always returns true, giving the point relative to the screen's
        /// centre; Unity maps the point into the rect's own space and returns false when it misses
        /// the rect's plane.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = screenPoint - new Vector2(960f, 540f);
            return true;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLCore = 17, Vulkan = 21 }
}
