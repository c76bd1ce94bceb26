// Stand-in for TextMeshPro as Il2CppInterop exposes it (Il2CppTMPro): a text graphic whose
// preferred size is estimated from its characters and font size, since nothing renders here.
using UnityEngine;
using UnityEngine.UI;

namespace Il2CppTMPro
{
    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight, MidlineLeft, Midline, MidlineRight }

    [System.Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16 }

    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate }

    public class TMP_FontAsset : Object { }

    public class TextMeshProUGUI : Graphic
    {
        public string text;
        public TMP_FontAsset font;
        public float fontSize = 36f;
        public TextAlignmentOptions alignment;
        public FontStyles fontStyle;
        public bool enableWordWrapping = true;
        public TextOverflowModes overflowMode;

        public Vector2 GetPreferredValues(string text) => GetPreferredValues(text, 0f, 0f);

        // About half an em per character and 1.2 em per line, wrapped at the width when one is given.
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            float w = (text ?? "").Length * fontSize * 0.5f, line = fontSize * 1.2f;
            if (!enableWordWrapping || width <= 0f || w <= width) return new Vector2(w, line);
            return new Vector2(width, Mathf.CeilToInt(w / width) * line);
        }
    }
}
