/*
 * Shared uGUI helpers. Make creates an empty RectTransform child, which Stretch, PlaceFromTop or
 * explicit anchors then position. AddImage and AddText attach a tinted white-sprite image or a
 * TextMeshPro label. Clicks keeps one callback per RectTransform in a static map.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using Il2CppTMPro;

namespace ValneTra.Config;

// Click callbacks keyed by the RectTransform they belong to.
internal static class Clicks
{
    /// <summary>
    /// Static and shared: entries stay until Unregister or Clear. Register replaces any callback
    /// already held for the same rect.
    /// </summary>
    internal static readonly Dictionary<RectTransform, Action> Map = new Dictionary<RectTransform, Action>();

    internal static void Register(RectTransform rt, Action cb) => Map[rt] = cb;

    internal static void Unregister(RectTransform rt)
    {
        // Null rects are skipped, and removing an absent key does nothing.
        if (rt != null) Map.Remove(rt);
    }

    internal static void Clear() => Map.Clear();
}

// UI primitives shared by the panels.
internal static class UI
{
    internal const float SliderHandleSize = 14f;

    static Sprite _white;
    /// <summary>
    /// A 1x1 white sprite built on first use and cached; each image tints it through Image.color.
    /// If the cached sprite has been destroyed, Unity's overloaded null check makes it be rebuilt.
    /// </summary>
    internal static Sprite White
    {
        get
        {
            if (_white != null) return _white;
            var tex = new Texture2D(1, 1);
            tex.SetPixel(0, 0, Color.white);
            tex.filterMode = FilterMode.Point;
            tex.Apply();
            _white = Sprite.Create(tex, new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f));
            return _white;
        }
    }

    internal static GameObject Make(string name, Transform parent)
    {
        var go = new GameObject(name);
        go.AddComponent<RectTransform>();
        // worldPositionStays false keeps the new object's local position and scale, laid out
        // relative to the parent.
        go.transform.SetParent(parent, false);
        return go;
    }

    internal static RectTransform Rt(GameObject go) => go.GetComponent<RectTransform>();

    /// <summary>
    /// Fills the parent minus the insets. Example: l = r = 10 leaves 10px margins on the left and
    /// right.
    /// </summary>
    internal static void Stretch(RectTransform rt, float l = 0, float r = 0, float b = 0, float t = 0)
    {
        rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
        rt.offsetMin = new Vector2(l, b); rt.offsetMax = new Vector2(-r, -t);
    }

    internal static Image AddImage(GameObject go, Color color, bool raycast = true)
    {
        var img = go.AddComponent<Image>();
        img.sprite = White;
        img.color = color;
        // Pass false for decorative images such as the popup's edge strip.
        img.raycastTarget = raycast;
        return img;
    }

    internal static TextMeshProUGUI AddText(GameObject go, string text, TMP_FontAsset font,
        int size, Color color, TextAlignmentOptions align = TextAlignmentOptions.MidlineLeft)
    {
        var t = go.AddComponent<TextMeshProUGUI>();
        if (font != null) t.font = font;
        t.text = text; t.fontSize = size; t.color = color; t.alignment = align;
        t.raycastTarget = false;     // decorative text must never capture clicks
        return t;
    }

    // Anchors a child from its parent's TOP edge (y in px down from the top).
    internal static void PlaceFromTop(RectTransform rt, float yTop, float height,
        float padL = 0, float padR = 0)
    {
        rt.anchorMin = new Vector2(0f, 1f);
        rt.anchorMax = new Vector2(1f, 1f);
        rt.pivot = new Vector2(0.5f, 1f);
        // Example: yTop 42 and height 30 put the bottom edge 72px and the top edge 42px below the
        // parent's top, with the side pads inset horizontally.
        rt.offsetMin = new Vector2(padL, -(yTop + height));
        rt.offsetMax = new Vector2(-padR, -yTop);
    }

    internal static RectTransform AddButton(Transform parent, string label, TMP_FontAsset font,
        Color bg, Color fg, float width = 170f, float height = 26f)
    {
        var go = Make("Btn", parent);
        var rt = Rt(go);
        // Anchored and pivoted at the parent's right-middle, so the button sits flush against the
        // right edge and is centred vertically.
        rt.anchorMin = rt.anchorMax = new Vector2(1f, 0.5f);
        rt.pivot = new Vector2(1f, 0.5f);
        rt.sizeDelta = new Vector2(width, height);
        rt.anchoredPosition = Vector2.zero;
        AddImage(go, bg);

        var tgo = Make("Text", go.transform);
        Stretch(Rt(tgo), 6, 6);
        // Button labels use a fixed 12pt size, not a theme size.
        var t = AddText(tgo, label, font, 12, fg, TextAlignmentOptions.Center);
        t.enableWordWrapping = false;
        t.overflowMode = TextOverflowModes.Ellipsis;
        return rt;
    }
}
