using System;
using System.Globalization;
using Il2CppTMPro;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;

namespace ValneTra.Config;

/// <summary>
/// A number from min to max: the label on the left, a track to drag in the middle and the value on
/// the right, which a click turns into a field to type the number into.
/// </summary>
public class SliderEntry : ConfigEntry
{
    private readonly Func<float> _get;
    // replaced by BindPrefs' wrapper so every later write is saved too
    private Action<float> _set;
    private readonly float _min, _max;
    private readonly string _prefKey;
    private float _defaultValue;

    private RectTransform _track, _fill, _handle;
    private TextMeshProUGUI _valueTmp;
    /// <summary>What the row shows now; OnUpdate compares it with _get to pick up outside changes.</summary>
    private float _shown;
    private bool _dragging;
    private string _typed = "";

    /// <summary>The slider whose field is open. One at a time, so typing never reaches two.</summary>
    private static SliderEntry s_typing;

    /// <summary>True while a slider's field is being typed into.</summary>
    internal static bool AnyInputActive => s_typing != null;

    public SliderEntry(string label, Func<float> get, Action<float> set, float min, float max)
        : this(label, get, set, min, max, null) { }

    public SliderEntry(string label, Func<float> get, Action<float> set, float min, float max, string prefKey)
        : base(label)
    {
        _get = get; _set = set; _min = min; _max = max; _prefKey = prefKey;
    }

    internal override void CaptureDefault() => _defaultValue = _get();

    /// <summary>The row is not touched here; OnUpdate moves it on its next pass.</summary>
    internal override void RestoreDefault() => _set(_defaultValue);

    internal override void BindPrefs(MelonPreferences_Category cat)
    {
        if (_prefKey == null) return;
        var pref = Prefs.Entry(cat, _prefKey, _get());
        _set(pref.Value);
        var origSet = _set;
        // As ToggleEntry: the saved value above goes through the unwrapped setter, so loading it
        // does not save it again.
        _set = v => { origSet(v); pref.Value = v; Prefs.MarkDirty(); };
    }

    internal override void EndInteraction()
    {
        _dragging = false;
        if (s_typing != this) return;
        s_typing = null;
        Show();
    }

    internal override void BuildRowInto(GameObject row, TMP_FontAsset font)
    {
        // The old row's drag or field goes with it.
        EndInteraction();
        var label = UI.Make("Label", row.transform);
        UI.Rt(label).anchorMin = Vector2.zero; UI.Rt(label).anchorMax = new Vector2(0.40f, 1f);
        UI.Rt(label).offsetMin = UI.Rt(label).offsetMax = Vector2.zero;
        var lt = UI.AddText(label, Label, font, (int)Theme.Defaults["font-size-label"], new Color(0.88f, 0.88f, 0.88f), TextAlignmentOptions.MidlineLeft);
        lt.enableWordWrapping = false; lt.overflowMode = TextOverflowModes.Ellipsis;

        // The track takes the whole row height, so a press need not hit the thin bar itself.
        var track = UI.Make("Track", row.transform);
        _track = UI.Rt(track);
        _track.anchorMin = new Vector2(0.42f, 0f); _track.anchorMax = new Vector2(0.80f, 1f);
        _track.offsetMin = _track.offsetMax = Vector2.zero;
        UI.AddImage(track, new Color(0f, 0f, 0f, 0f), raycast: true);
        Clicks.Register(_track, StartDrag);

        var bar = UI.Make("Bar", track.transform);
        var barRt = UI.Rt(bar);
        barRt.anchorMin = new Vector2(0f, 0.5f); barRt.anchorMax = new Vector2(1f, 0.5f);
        barRt.sizeDelta = new Vector2(0f, 6f); barRt.anchoredPosition = Vector2.zero;
        UI.AddImage(bar, new Color(0.18f, 0.18f, 0.2f), raycast: false);
        var fill = UI.Make("Fill", bar.transform);
        _fill = UI.Rt(fill);
        _fill.anchorMin = Vector2.zero; _fill.offsetMin = _fill.offsetMax = Vector2.zero;
        UI.AddImage(fill, new Color(1f, 0.82f, 0.3f, 0.6f), raycast: false);
        var handle = UI.Make("Handle", track.transform);
        _handle = UI.Rt(handle);
        _handle.sizeDelta = new Vector2(UI.SliderHandleSize, UI.SliderHandleSize);
        UI.AddImage(handle, new Color(1f, 0.82f, 0.3f), raycast: false);

        var value = UI.Make("Value", row.transform);
        var vr = UI.Rt(value);
        vr.anchorMin = new Vector2(0.82f, 0f); vr.anchorMax = Vector2.one;
        vr.offsetMin = vr.offsetMax = Vector2.zero;
        _valueTmp = UI.AddText(value, "", font, (int)Theme.Defaults["font-size-value"], new Color(1f, 0.82f, 0.3f), TextAlignmentOptions.MidlineRight);
        _valueTmp.enableWordWrapping = false;
        Clicks.Register(vr, StartTyping);

        _shown = _get();
        Show();
    }

    private void Show()
    {
        if (_valueTmp == null) return;
        var t = _max > _min ? Mathf.Clamp01((_shown - _min) / (_max - _min)) : 0f;
        _fill.anchorMax = new Vector2(t, 1f);
        _handle.anchorMin = _handle.anchorMax = new Vector2(t, 0.5f);
        _handle.anchoredPosition = Vector2.zero;
        // The trailing bar stands in for a caret, as in the popup's search line.
        _valueTmp.text = s_typing == this ? _typed + "|" : _shown.ToString("0.##", CultureInfo.InvariantCulture);
    }

    private void StartDrag()
    {
        _dragging = true;
        DragTo(Input.mousePosition.x);
    }

    private void DragTo(float x)
    {
        var c = new Vector3[4];
        _track.GetWorldCorners(c);
        if (c[2].x <= c[0].x) return;
        Apply(_min + Mathf.Clamp01((x - c[0].x) / (c[2].x - c[0].x)) * (_max - _min));
    }

    private void Apply(float value)
    {
        value = Mathf.Clamp(value, _min, _max);
        // Unchanged values skip the setter, so a held drag does not rewrite the preference.
        if (value != _get()) _set(value);
        _shown = _get();
        Show();
    }

    private void StartTyping()
    {
        s_typing?.EndInteraction();
        s_typing = this;
        _typed = "";
        Show();
    }

    internal override void OnUpdate()
    {
        if (_valueTmp == null) return;
        if (_dragging)
        {
            // The release ends the drag.
            if (Input.GetMouseButton(0)) DragTo(Input.mousePosition.x);
            else _dragging = false;
        }
        if (s_typing == this)
        {
            // Esc only closes the field, not the panel.
            if (Input.GetKeyDown(KeyCode.Escape)) { ConfigBehaviour.ConsumeEsc(); EndInteraction(); return; }
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
            {
                var text = _typed;
                EndInteraction();
                // Text that is not a number leaves the value as it was; NaN would pass the clamp.
                if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && !float.IsNaN(v)) Apply(v);
                return;
            }
            foreach (var ch in Input.inputString)
            {
                if (ch == '\b') { if (_typed.Length > 0) _typed = _typed.Substring(0, _typed.Length - 1); }
                else if (ch >= ' ') _typed += ch;
            }
            Show();
            return;
        }
        var cur = _get();
        if (cur != _shown) { _shown = cur; Show(); }
    }
}
