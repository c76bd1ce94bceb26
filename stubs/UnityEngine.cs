// Stand-in for Unity's UnityEngine core module, which cannot be had here: objects, the
// GameObject/Component model, transforms with Unity's rect layout, canvases, input and time.
// Called members only; StandIn.Host drives the frames.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Object
    {
        // Every live object in creation order; Update runs in this order.
        internal static readonly List<Object> Live = new();
        internal bool destroyed;
        public string name;
        public HideFlags hideFlags;

        public Object() => Live.Add(this);

        // Unity's == : a destroyed object equals null.
        static bool Dead(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || (Dead(a) && Dead(b));
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        public override bool Equals(object o) => o is Object u ? this == u : o is null && destroyed;
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Destroy acts at once in this stub, whereas Unity waits until the end of the frame. A
        /// destroyed component also stays in its GameObject's list here, so GetComponent can still
        /// return it.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (Dead(o)) return;
            o.Kill();
            if (o is GameObject go) go.transform.SetParent(null, false);
            Live.RemoveAll(x => x.destroyed);
        }

        internal virtual void Kill() => destroyed = true;

        /// <summary>
        /// This is empty in the stub, which has no scenes; Unity keeps the object alive when a new
        /// scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        /// <summary>
        /// This stub returns any live object, including one on an inactive GameObject, whereas
        /// Unity skips inactive objects by default.
        /// </summary>
        public static T FindObjectOfType<T>() where T : Object => Live.OfType<T>().FirstOrDefault();
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new();
        public Transform transform { get; private set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public void SetActive(bool value) => activeSelf = value;

        // Injected MonoBehaviours are made through their IntPtr constructor, as IL2CPP does.
        public T AddComponent<T>() where T : Component
        {
            var ctor = typeof(T).GetConstructor(new[] { typeof(IntPtr) });
            var c = (T)(ctor != null ? ctor.Invoke(new object[] { IntPtr.Zero }) : Activator.CreateInstance(typeof(T)));
            c.gameObject = this;
            if (c is Transform t)
            {
                // A RectTransform takes the place of the plain Transform.
                if (transform != null) { components.Remove(transform); transform.destroyed = true; Live.Remove(transform); }
                transform = t;
            }
            components.Add(c);
            return c;
        }

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();

        internal override void Kill()
        {
            base.Kill();
            foreach (var c in components) c.destroyed = true;
            foreach (var child in transform.children) child.gameObject.Kill();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();

        /// <summary>
        /// Inactive children count here, whereas Unity's GetComponentInChildren without
        /// includeInactive searches active GameObjects only.
        /// </summary>
        public T GetComponentInChildren<T>() where T : Component
            => GetComponent<T>() ?? transform.children.Select(c => c.GetComponentInChildren<T>()).FirstOrDefault(c => c != null);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour(IntPtr ptr) { }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new();
        public Transform parent { get; private set; }

        /// <summary>
        /// worldPositionStays is ignored and local values stay as they are; in Unity, when it is
        /// true, local values are changed so the world position stays the same.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
        }

        public void SetAsLastSibling()
        {
            parent?.children.Remove(this);
            parent?.children.Add(this);
        }

        public bool IsChildOf(Transform t)
        {
            for (var x = this; x is not null; x = x.parent) if (ReferenceEquals(x, t)) return true;
            return false;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin = new(0.5f, 0.5f), anchorMax = new(0.5f, 0.5f), pivot = new(0.5f, 0.5f);
        public Vector2 anchoredPosition, sizeDelta = new(100f, 100f);

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                var d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += Vector2.Scale(d, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                var d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += Vector2.Scale(d, pivot);
            }
        }

        Canvas RootCanvas => parent is RectTransform p ? p.RootCanvas : GetComponent<Canvas>();

        // The rect in its own units, relative to the pivot.
        public Rect rect
        {
            get
            {
                var k = RootCanvas?.scaleFactor ?? 1f;
                var s = ScreenRect().size / k;
                return new Rect(-pivot.x * s.x, -pivot.y * s.y, s.x, s.y);
            }
        }

        // Screen pixels, origin bottom-left: a root canvas covers the screen, children are placed
        // from their anchors and pivot in canvas units times the canvas scale.
        internal Rect ScreenRect()
        {
            if (parent is not RectTransform p) return new Rect(0, 0, Screen.width, Screen.height);
            var k = RootCanvas?.scaleFactor ?? 1f;
            var pr = p.ScreenRect();
            var aMin = pr.min + Vector2.Scale(pr.size, anchorMin);
            var aMax = pr.min + Vector2.Scale(pr.size, anchorMax);
            var size = aMax - aMin + sizeDelta * k;
            var at = aMin + Vector2.Scale(aMax - aMin, pivot) + anchoredPosition * k - Vector2.Scale(size, pivot);
            return new Rect(at.x, at.y, size.x, size.y);
        }

        // Screen space is world space under an overlay canvas.
        public void GetWorldCorners(Vector3[] corners)
        {
            var r = ScreenRect();
            corners[0] = new Vector3(r.xMin, r.yMin, 0); corners[1] = new Vector3(r.xMin, r.yMax, 0);
            corners[2] = new Vector3(r.xMax, r.yMax, 0); corners[3] = new Vector3(r.xMax, r.yMin, 0);
        }
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;

        // CanvasScaler sets it in Unity; here it is read from the scaler when asked.
        public float scaleFactor
        {
            get
            {
                var s = GetComponent<UI.CanvasScaler>();
                if (s == null || s.uiScaleMode != UI.CanvasScaler.ScaleMode.ScaleWithScreenSize) return 1f;
                var w = Math.Log(Screen.width / s.referenceResolution.x, 2);
                var h = Math.Log(Screen.height / s.referenceResolution.y, 2);
                return (float)Math.Pow(2, w + (h - w) * s.matchWidthOrHeight);
            }
        }
    }

    public static class Screen
    {
        /// <summary>
        /// The stub uses a fixed 1920 by 1080 screen, whereas Unity reports the current resolution.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float unscaledTime { get; internal set; }
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Down = new(), Held = new();
        public static bool anyKeyDown => Down.Count > 0;
        public static string inputString { get; internal set; } = "";
        public static Vector3 mousePosition { get; internal set; }
        public static Vector2 mouseScrollDelta { get; internal set; }
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
    }

    public static class Mathf
    {
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Abs(float v) => Math.Abs(v);
        public static int CeilToInt(float v) => (int)Math.Ceiling(v);
        public static int FloorToInt(float v) => (int)Math.Floor(v);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new(0, 0);
        public static Vector2 one => new(1, 1);
        public float sqrMagnitude => x * x + y * y;
        public static Vector2 Scale(Vector2 a, Vector2 b) => new(a.x * b.x, a.y * b.y);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float k) => new(a.x * k, a.y * k);
        public static Vector2 operator /(Vector2 a, float k) => new(a.x / k, a.y / k);
        public static implicit operator Vector2(Vector3 v) => new(v.x, v.y);
        public static implicit operator Vector3(Vector2 v) => new(v.x, v.y, 0);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 min => new(x, y);
        public Vector2 size => new(width, height);
        public Vector2 center => new(x + width / 2, y + height / 2);
        public bool Contains(Vector2 p) => p.x >= xMin && p.x < xMax && p.y >= yMin && p.y < yMax;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1, 1, 1);
    }

    public class Texture2D : Object
    {
        public FilterMode filterMode;
        readonly Color[,] _pixels;
        public Texture2D(int width, int height) => _pixels = new Color[width, height];
        public void SetPixel(int x, int y, Color c) => _pixels[x, y] = c;
        /// <summary>
        /// This is empty here, whereas Unity uploads the pixels set so far to the GPU.
        /// </summary>
        public void Apply() { }
    }

    public class Sprite : Object
    {
        /// <summary>
        /// The texture, rect and pivot are ignored and the sprite is empty, whereas Unity builds
        /// the sprite from that part of the texture.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new();
    }

    public class GUIStyle { }
}
