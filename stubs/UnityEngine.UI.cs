// Stand-in for Unity's uGUI (UnityEngine.UI, UnityEngine.EventSystems): graphics, the toggle, the
// rect mask, the canvas scaler and an event system that hands a mouse press to the toggle under
// the topmost raycast target, as Unity's does.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UI;

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;

        // What the screen shows, back to front: root canvases by sorting order, then each hierarchy
        // in sibling order, each rect clipped by the RectMask2D above it.
        internal static IEnumerable<(Component c, Rect r, Canvas root)> Drawn()
        {
            var roots = Object.Live.OfType<Canvas>().Where(c => c.transform.parent is null && c.enabled && c.gameObject.activeSelf);
            foreach (var canvas in roots.OrderBy(c => c.sortingOrder).ToList())
                foreach (var (c, r) in Walk(canvas.transform, new Rect(0, 0, Screen.width, Screen.height)))
                    yield return (c, r, canvas);
        }

        static IEnumerable<(Component, Rect)> Walk(Transform t, Rect clip)
        {
            if (!t.gameObject.activeSelf || t is not RectTransform rt) yield break;
            var s = rt.ScreenRect();
            var x = Math.Max(s.xMin, clip.xMin); var y = Math.Max(s.yMin, clip.yMin);
            var r = new Rect(x, y, Math.Max(0, Math.Min(s.xMax, clip.xMax) - x), Math.Max(0, Math.Min(s.yMax, clip.yMax) - y));
            foreach (var c in t.gameObject.components)
                if (c is Behaviour { enabled: true } && r.width > 0 && r.height > 0) yield return (c, r);
            if (t.GetComponent<RectMask2D>() is { enabled: true }) clip = r;
            foreach (var child in t.children.ToList())
                foreach (var d in Walk(child, clip)) yield return d;
        }
    }

    public class Image : Graphic
    {
        public Sprite sprite;
    }

    public class RectMask2D : Behaviour { }

    public class GraphicRaycaster : Behaviour { }

    public class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution = new(800, 600);
        public float matchWidthOrHeight;
    }

    public class Toggle : Behaviour
    {
        public class ToggleEvent
        {
            readonly List<Action<bool>> _listeners = new();
            public void AddListener(Action<bool> call) => _listeners.Add(call);
            internal void Invoke(bool value) { foreach (var l in _listeners.ToList()) l(value); }
        }

        bool _isOn = true;
        public Graphic targetGraphic, graphic;
        public ToggleEvent onValueChanged = new();

        public bool isOn
        {
            get => _isOn;
            set { if (_isOn == value) return; SetIsOnWithoutNotify(value); onValueChanged.Invoke(value); }
        }

        // The check graphic shows only while the toggle is on.
        public void SetIsOnWithoutNotify(bool value)
        {
            _isOn = value;
            if (graphic != null) graphic.enabled = value;
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public EventSystem(IntPtr ptr) : base(ptr) { }

        void Update()
        {
            if (!Input.GetMouseButtonDown(0)) return;
            Vector2 p = Input.mousePosition;
            var hit = Graphic.Drawn().LastOrDefault(d => d.c is Graphic { raycastTarget: true } && d.r.Contains(p)
                && d.root.GetComponent<GraphicRaycaster>() != null).c;
            // The press goes to the first toggle at or above the hit graphic.
            for (var t = hit?.transform; t is not null; t = t.parent)
                if (t.GetComponent<Toggle>() is { enabled: true } toggle) { toggle.isOn = !toggle.isOn; return; }
        }
    }
}
