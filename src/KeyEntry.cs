using System;
using Il2CppInterop.Runtime;
using Il2CppRewired;
using Il2CppTMPro;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;

namespace ValneTra.Config;

/// <summary>
/// Key binding. Click a box, then press any key to bind it. Esc cancels. The label is on the left.
/// One entry owns up to <see cref="MaxSlots"/> slot boxes; the single-box constructors are the
/// 1-slot case of the same entry.
/// </summary>
public class KeyEntry : ConfigEntry
{
    /// <summary>How many slot boxes one key entry can own.</summary>
    public const int MaxSlots = 3;

    /// <summary>
    /// Returns the key currently bound to the given slot. It is read again every update, so a
    /// change made outside the panel still shows.
    /// </summary>
    private readonly Func<int, KeyCode> _get;
    // where a successful capture goes; replaced by BindPrefs' wrapper so the new key is saved too
    private Action<int, KeyCode> _set;
    private readonly string _prefKey;
    // how many of this entry's MaxSlots slot boxes are in use; the boxes are laid out flush right, so
    // every row's slots line up even with different counts
    private readonly int _slotCount;
    /// <summary>
    /// -1 means no box of this entry is listening. StopListening and OnUpdate both test it before
    /// indexing the slot arrays.
    /// </summary>
    private int _listeningSlot = -1;

    // the entry that is currently listening for a key; shared by all entries so only one box captures at a time
    private static KeyEntry s_listening;

    private readonly TextMeshProUGUI[] _slotTexts = new TextMeshProUGUI[MaxSlots];
    private readonly Image[] _slotBgs = new Image[MaxSlots];
    private readonly RectTransform[] _bindRects = new RectTransform[MaxSlots];
    private readonly GameObject[] _clearGos = new GameObject[MaxSlots];
    /// <summary>
    /// What each box is showing now. OnUpdate compares it with _get to decide whether to repaint.
    /// </summary>
    private readonly KeyCode[] _lastShown = new KeyCode[MaxSlots];
    private readonly KeyCode[] _defaults = new KeyCode[MaxSlots];

    /// <summary>
    /// Sentinel for "the displayed key no longer matches the bound one, redraw it". No key maps
    /// to -1, so it can never read as a real binding.
    /// </summary>
    private const KeyCode UnknownKey = (KeyCode)(-1);
    /// <summary>
    /// The frame on which listening began. OnUpdate skips capture on that frame.
    /// </summary>
    private int _listenStartFrame;

    // True while any key entry, or the game's own rebinding, is waiting for a key.
    internal static bool AnyWaiting => s_listening != null || ConfigBehaviour.VanillaListening;

    /// <summary>1-slot key entry (identical to the original single-box behaviour).</summary>
    public KeyEntry(string label, Func<KeyCode> get, Action<KeyCode> set)
        : this(label, get, set, null) { }

    /// <summary>1-slot key entry that also saves its binding to prefKey.</summary>
    public KeyEntry(string label, Func<KeyCode> get, Action<KeyCode> set, string prefKey)
        : this(label, _ => get(), (_, v) => set(v), prefKey, 1) { }

    /// <summary>
    /// Multi-slot key entry: slots 0..<paramref name="slotCount"/>-1 (clamped to 1..<see cref="MaxSlots"/>), each a
    /// capturable box with a clear "x". Slots are laid out in the rightmost boxes. Only one entry listens at
    /// a time (<see cref="s_listening"/>), so two boxes never grab the same key press.
    /// </summary>
    public KeyEntry(string label, Func<int, KeyCode> get, Action<int, KeyCode> set, string prefKey, int slotCount) : base(label)
    {
        _get = get;
        _set = set;
        _prefKey = prefKey;
        _slotCount = Mathf.Clamp(slotCount, 1, MaxSlots);
    }

    // whether mouse buttons may be captured as a binding
    public bool AllowMouseButtons { get; set; } = true;

    /// <summary>
    /// Register calls this before BindPrefs. The defaults are therefore the values set in code, not
    /// the saved ones.
    /// </summary>
    internal override void CaptureDefault()
    {
        for (var i = 0; i < _slotCount; i++)
            _defaults[i] = _get(i);
    }

    internal override void RestoreDefault()
    {
        // Listening ends first, so a pending capture cannot overwrite a restored key.
        StopListening();
        for (var i = 0; i < _slotCount; i++)
            _set(i, _defaults[i]);
    }

    internal override void EndInteraction() => StopListening();

    internal override void BindPrefs(MelonPreferences_Category cat)
    {
        // Without a pref key, the binding lives only for this session.
        if (_prefKey == null) return;
        // slot 0 keeps its original key name, so a build that only ever had one box saves the same value.
        var slotPrefs = new MelonPreferences_Entry<string>[_slotCount];
        for (var i = 0; i < _slotCount; i++)
        {
            // A prefKey of "Jump" gives "Jump", "Jump_2" and "Jump_3".
            var key = i == 0 ? _prefKey : _prefKey + "_" + (i + 1);
            var pref = Prefs.Entry(cat, key, _get(i).ToString());
            // A saved value that does not parse as a KeyCode leaves the current binding as it is.
            if (Enum.TryParse<KeyCode>(pref.Value, out var saved)) _set(i, saved);
            slotPrefs[i] = pref;
        }
        // The old setter is captured first so the wrapper calls it and not itself.
        var origSet = _set;
        _set = (slot, v) =>
        {
            origSet(slot, v);
            if (slot >= 0 && slot < slotPrefs.Length) { slotPrefs[slot].Value = v.ToString(); Prefs.MarkDirty(); }
        };
    }

    internal override void BuildRowInto(GameObject row, TMP_FontAsset font)
    {
        // Rebuilding replaces the boxes, so any listening state tied to the old ones is dropped.
        StopListening();
        // label left, then _slotCount capturable boxes packed in a run at the FAR RIGHT. Occupied
        // slots are contiguous ending at slot MaxSlots-1.
        var lab = UI.Make("Label", row.transform);
        UI.Rt(lab).anchorMin = Vector2.zero; UI.Rt(lab).anchorMax = new Vector2(0.40f, 1f); UI.Rt(lab).offsetMin = UI.Rt(lab).offsetMax = Vector2.zero;
        // a normal label like the other rows: light grey, left-anchored, no wrap
        var tm = UI.AddText(lab, Label, font, (int)Theme.Defaults["font-size-label"], new Color(0.88f, 0.88f, 0.88f), TextAlignmentOptions.MidlineLeft);
        tm.enableWordWrapping = false; tm.overflowMode = TextOverflowModes.Ellipsis;

        const float boxGap = 0.012f;                 // gap between keybind boxes
        // MaxSlots boxes are packed flush at the far right regardless of how many this entry actually
        // uses, so rows whose entries have different box counts still line up. Unused slots at the
        // left of the run are simply not built.
        var boxW = (1f - 0.40f - boxGap * (MaxSlots - 1)) / MaxSlots;
        for (var i = 0; i < _slotCount; i++)
        {
            // This is a per-iteration copy; the click lambdas would otherwise all see the final
            // value of i.
            var slot = i;
            // With 1 slot, slotIndex is 2, so x0 = 0.40 + 2 * 0.204 = 0.808 and x1 = 1.0.
            var slotIndex = MaxSlots - _slotCount + i;
            var x0 = 0.40f + slotIndex * (boxW + boxGap);
            var x1 = x0 + boxW;
            var box = UI.Make("Slot" + i, row.transform);
            var r = UI.Rt(box);
            r.anchorMin = new Vector2(x0, 0.14f); r.anchorMax = new Vector2(x1, 0.86f);
            r.offsetMin = r.offsetMax = Vector2.zero;
            _slotBgs[i] = UI.AddImage(box, NormalBg, raycast: true);

            var bind = UI.Rt(UI.Make("Bind", box.transform));
            UI.Stretch(bind, 0, 14, 0, 0); _bindRects[i] = bind;
            Clicks.Register(bind, () => StartListening(slot));

            var txtGo = UI.Make("Text", box.transform);
            UI.Stretch(UI.Rt(txtGo), 4f, 16f, 0, 0);
            var txt = UI.AddText(txtGo, KeyDisplayName(_get(i)), font, 12, new Color(1f, 0.82f, 0.3f), TextAlignmentOptions.MidlineLeft);
            txt.enableWordWrapping = false; txt.overflowMode = TextOverflowModes.Ellipsis;
            _slotTexts[i] = txt;
            _lastShown[i] = _get(i);

            var clr = UI.Make("Clear", box.transform);
            var cr = UI.Rt(clr); cr.anchorMax = new Vector2(1, 1); cr.anchorMin = new Vector2(1, 1); cr.pivot = new Vector2(1, 1);
            cr.sizeDelta = new Vector2(14, 16); cr.anchoredPosition = Vector2.zero;
            UI.AddText(clr, "x", font, 11, new Color(0.85f, 0.5f, 0.5f), TextAlignmentOptions.Center);
            Clicks.Register(cr, () => ClearSlot(slot));
            _clearGos[i] = clr;
            // The clear "x" is visible only while the slot holds a key.
            clr.SetActive(_get(i) != KeyCode.None);
        }
    }

    private static readonly Color NormalBg = new(0.18f, 0.18f, 0.20f), ListeningBg = new(0.30f, 0.24f, 0.08f);

    /// <summary>
    /// KeyCode.None is shown as a dash.
    /// </summary>
    private static string KeyDisplayName(KeyCode kc) => kc == KeyCode.None ? "—" : kc.ToString();

    private void StartListening(int slot)
    {
        // don't start while another bind is already listening
        if (AnyWaiting) return;
        _listeningSlot = slot;
        s_listening = this;
        _listenStartFrame = UnityEngine.Time.frameCount;
        if (_slotTexts[slot] != null) _slotTexts[slot].text = "…";
        if (_slotBgs[slot] != null) _slotBgs[slot].color = ListeningBg;
    }

    private void StopListening()
    {
        // Does nothing when not listening, so it can be called at any time.
        if (_listeningSlot < 0) return;
        if (_slotBgs[_listeningSlot] != null) _slotBgs[_listeningSlot].color = NormalBg;
        // The next update must repaint the box even if the bound key comes out unchanged.
        _lastShown[_listeningSlot] = UnknownKey;
        _listeningSlot = -1;
        // The shared field is cleared only if this entry owns it.
        if (s_listening == this) s_listening = null;
    }

    private void ClearSlot(int slot)
    {
        if (_listeningSlot == slot) StopListening();
        _set(slot, KeyCode.None);
        // Recording None here keeps OnUpdate from repainting the same value.
        _lastShown[slot] = KeyCode.None;
        if (_slotTexts[slot] != null) _slotTexts[slot].text = KeyDisplayName(KeyCode.None);
        if (_clearGos[slot] != null) _clearGos[slot].SetActive(false);
    }

    internal override void OnUpdate()
    {
        if (_listeningSlot < 0)
        {
            // keep the display in sync if changed externally
            for (var i = 0; i < _slotCount; i++)
            {
                var cur = _get(i);
                if (cur != _lastShown[i])
                {
                    _lastShown[i] = cur;
                    if (_slotTexts[i] != null) _slotTexts[i].text = KeyDisplayName(cur);
                    if (_clearGos[i] != null) _clearGos[i].SetActive(cur != KeyCode.None);
                }
            }
            return;
        }

        // A text field is being typed into: don't capture, don't steal the Esc it consumes.
        if (SliderEntry.AnyInputActive) return;
        // Esc only cancels. PollDown never returns it either, so it can never become a binding.
        if (UnityEngine.Input.GetKeyDown(KeyCode.Escape))
        {
            ConfigBehaviour.ConsumeEsc();
            StopListening();
            return;
        }

        // Ignore the frame the bind click happened on (the click also fires GetKeyDown on Mouse0).
        if (UnityEngine.Time.frameCount == _listenStartFrame) return;

        var pressed = KeyCapture.PollDown(kc => AllowMouseButtons || !KeyCapture.IsMouse(kc));
        if (pressed == KeyCode.None) return; // still waiting

        // The slot is kept here because StopListening resets _listeningSlot to -1.
        var slot = _listeningSlot;
        _set(slot, pressed);
        StopListening();
        // This must come after StopListening, which marks the slot UnknownKey. Otherwise the next
        // update would repaint for nothing.
        _lastShown[slot] = pressed;
        if (_slotTexts[slot] != null) _slotTexts[slot].text = KeyDisplayName(pressed);
        if (_clearGos[slot] != null) _clearGos[slot].SetActive(true);
    }
}
