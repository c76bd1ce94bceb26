/*
 * Builds the rows of a config panel, each drawing itself into a row GameObject it is handed: a
 * gold-underlined section header, a label with a button, and a label with a checkbox tied to
 * getter and setter delegates, plus ModInfo, a plain holder for mod details. The toggle is the
 * only stateful entry. Registration captures its default and then may rebind its setter to a
 * MelonPreferences value. After the row is built, OnUpdate polls the getter so changes made
 * elsewhere show in the checkbox.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ValneTra.Config
{
    public class HeaderEntry : ConfigEntry
    {
        public override float Height => Theme.Defaults["header-height"];
        public HeaderEntry(string label) : base(label) { }

        internal override void BuildRowInto(GameObject row, Il2CppTMPro.TMP_FontAsset font)
        {
            UI.Rt(row);

            // Gold underline below the header text.
            var lineGo = UI.Make("Underline", row.transform);
            var lineRt = UI.Rt(lineGo);
            // The underline spans the row's full width along its bottom edge, is 1 unit tall, and
            // is lifted by the themed offset.
            lineRt.anchorMin = new Vector2(0, 0); lineRt.anchorMax = new Vector2(1, 0);
            lineRt.pivot = new Vector2(0.5f, 0);
            lineRt.sizeDelta = new Vector2(0, 1);
            lineRt.anchoredPosition = new Vector2(0, Theme.Defaults["header-line-offset"]);
            UI.AddImage(lineGo, new Color(1f, 0.82f, 0.3f, 0.25f), raycast: false);

            var go = UI.Make("Header", row.transform);
            var rt = UI.Rt(go);
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            // The text fills the row except that its bottom edge is raised by the themed amount,
            // so the text sits above the underline.
            rt.offsetMin = new Vector2(0, Theme.Defaults["header-text-bottom"]); rt.offsetMax = Vector2.zero;
            var t = UI.AddText(go, Label, font, (int)Theme.Defaults["font-size-header"],
                new Color(1f, 0.82f, 0.3f), Il2CppTMPro.TextAlignmentOptions.BottomLeft);
            // Uppercase is applied as a font style, so the Label string itself stays unchanged.
            t.fontStyle = Il2CppTMPro.FontStyles.Bold | Il2CppTMPro.FontStyles.UpperCase;
        }
    }

    public class ButtonEntry : ConfigEntry
    {
        private readonly string _buttonText;
        private readonly System.Action _onClick;

        public ButtonEntry(string label, string buttonText, System.Action onClick) : base(label)
        {
            // A null or empty button text falls back to "RUN".
            _buttonText = string.IsNullOrEmpty(buttonText) ? "RUN" : buttonText;
            _onClick = onClick;
        }

        internal override void BuildRowInto(GameObject row, Il2CppTMPro.TMP_FontAsset font)
        {
            var label = UI.Make("Label", row.transform);
            // The label takes the left 60% of the row; the button beside it is 170 by 26.
            UI.Rt(label).anchorMin = Vector2.zero; UI.Rt(label).anchorMax = new Vector2(0.6f, 1);
            UI.Rt(label).offsetMin = UI.Rt(label).offsetMax = Vector2.zero;
            var lt = UI.AddText(label, Label, font, (int)Theme.Defaults["font-size-label"], new Color(0.88f, 0.88f, 0.88f),
                Il2CppTMPro.TextAlignmentOptions.MidlineLeft);
            // The label stays on a single line, and text that is too long is cut off with an
            // ellipsis.
            lt.enableWordWrapping = false;
            lt.overflowMode = Il2CppTMPro.TextOverflowModes.Ellipsis;

            var btn = UI.AddButton(row.transform, _buttonText, font,
                new Color(0.24f, 0.2f, 0.1f), new Color(1f, 0.82f, 0.3f),
                170, 26);
            // Clicks go through Run, so an exception from the handler is logged as a warning
            // instead of propagating into the click dispatch.
            Clicks.Register(btn, () => Run());
        }

        private void Run()
        {
            try { _onClick?.Invoke(); }
            catch (System.Exception e)
            {
                MelonLoader.MelonLogger.Warning($"[POGConfig] Button '{Label}': {e.Message}");
            }
        }
    }

    public class ModInfo
    {
        public string Version;
        public string Description;
        public string Author;
        public ModInfo() {}
        public ModInfo(string version, string description = null, string author = null)
        {
            Version = version; Description = description; Author = author;
        }
    }

    public class ToggleEntry : ConfigEntry
    {
        private readonly System.Func<bool> _get;
        /// <summary>
        /// This is not readonly because BindPrefs replaces it with a wrapper that also saves the
        /// value.
        /// </summary>
        private System.Action<bool> _set;
        private readonly string _prefKey;  // preference key or null — used for persistence
        private Toggle _toggle;
        /// <summary>
        /// Holds the value last pushed or seen, so a toggle event carrying the same value is
        /// dropped.
        /// </summary>
        private bool _lastValue;
        private bool _suppressToggleCallback;
        private bool _defaultValue;

        public ToggleEntry(string label, System.Func<bool> get, System.Action<bool> set)
            : this(label, get, set, null) {}

        public ToggleEntry(string label, System.Func<bool> get, System.Action<bool> set, string prefKey)
            : base(label)
        {
            _get = get; _set = set; _prefKey = prefKey;
        }

        internal override void CaptureDefault()
        {
            // Register calls this before BindPrefs, so the default is the value from before any
            // saved preference is applied.
            _defaultValue = _get();
        }

        internal override void RestoreDefault()
        {
            // After BindPrefs this also writes the preference and marks it dirty. The checkbox is
            // not touched here; the next OnUpdate brings it back in line.
            _set(_defaultValue);
            _lastValue    = _defaultValue;
        }

        internal override void BindPrefs(MelonLoader.MelonPreferences_Category cat)
        {
            if (_prefKey == null) return;
            // A new preference starts from the current getter value, and an existing saved value
            // is then pushed into the game through the original setter.
            var pref = Prefs.Entry<bool>(cat, _prefKey, _get());
            _set(pref.Value);                   // apply saved value
            var origSet = _set;
            // From here on, every set writes the game value first and then the stored preference.
            _set = (v) => { origSet(v); pref.Value = v; Prefs.MarkDirty(); };
        }

        internal override void BuildRowInto(GameObject row, Il2CppTMPro.TMP_FontAsset font)
        {
            var label = UI.Make("Label", row.transform);
            // The label takes 78% of the width, and the 22 by 22 checkbox is pinned to the middle
            // of the right edge.
            UI.Rt(label).anchorMin = Vector2.zero; UI.Rt(label).anchorMax = new Vector2(0.78f, 1);
            UI.Rt(label).offsetMin = UI.Rt(label).offsetMax = Vector2.zero;
            UI.AddText(label, Label, font, (int)Theme.Defaults["font-size-label"], new Color(0.88f, 0.88f, 0.88f),
                Il2CppTMPro.TextAlignmentOptions.MidlineLeft);

            var toggleGo = UI.Make("Toggle", row.transform);
            var tt = UI.Rt(toggleGo);
            tt.anchorMin = tt.anchorMax = new Vector2(1, 0.5f);
            tt.pivot = new Vector2(1, 0.5f);
            tt.sizeDelta = new Vector2(22, 22);
            tt.anchoredPosition = Vector2.zero;

            _toggle = toggleGo.AddComponent<Toggle>();

            var bg = UI.Make("BG", toggleGo.transform);
            UI.Stretch(UI.Rt(bg), 0, 0, 0, 0);
            var bgImg = UI.AddImage(bg, new Color(0.18f, 0.18f, 0.2f), raycast: true);

            var check = UI.Make("Check", bg.transform);
            var ct = UI.Rt(check);
            ct.anchorMin = ct.anchorMax = new Vector2(0.5f, 0.5f);
            ct.pivot = new Vector2(0.5f, 0.5f);
            ct.sizeDelta = new Vector2(14, 14);
            ct.anchoredPosition = Vector2.zero;

            var checkImg = UI.AddImage(check, new Color(1f, 0.82f, 0.3f), raycast: true);

            _toggle.targetGraphic = bgImg;
            // The background image is the toggle's target graphic, and the gold check is shown or
            // hidden by the Toggle as isOn changes.
            _toggle.graphic = checkImg;

            _lastValue = _get();
            // Setting the state without notification keeps the initial sync from calling _set.
            _toggle.SetIsOnWithoutNotify(_lastValue);

            _toggle.onValueChanged.AddListener(new System.Action<bool>(OnToggleChanged));
        }

        // --- Input handlers ----------------------------------------------

        private void OnToggleChanged(bool value)
        {
            if (_suppressToggleCallback) return;
            if (value == _lastValue) return;
            _lastValue = value;
            _set(value);
        }

        // --- Periodic refresh --------------------------------------------
        internal override void OnUpdate()
        {
            if (_toggle == null) return;
            var v = _get();
            if (_toggle.isOn == v) return;
            // Example: the getter turns false elsewhere, so the checkbox is cleared and _lastValue
            // becomes false. A user click sending true then differs from _lastValue and reaches
            // _set.
            _suppressToggleCallback = true;
            _toggle.SetIsOnWithoutNotify(v);
            _suppressToggleCallback = false;
            _lastValue = v;
        }
    }
}
