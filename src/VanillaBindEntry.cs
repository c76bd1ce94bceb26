using Il2CppTMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValneTra.Config;

/// <summary>
/// One of the game's own bindings in the panel, in the look of a KeyEntry row: the action on the
/// left, two keyboard boxes and one mouse box. A click on a box waits for the next press, which goes
/// to VanillaBinds.TryWrite; Esc cancels.
/// </summary>
internal class VanillaBindEntry : ConfigEntry
{
    private const int MouseSlot = 2;
    private static readonly Color NormalBg = new(0.18f, 0.18f, 0.20f), ListeningBg = new(0.30f, 0.24f, 0.08f);

    private readonly VanillaBinds.Row _row;
    private readonly TextMeshProUGUI[] _texts = new TextMeshProUGUI[3];
    private readonly Image[] _bgs = new Image[3];
    private readonly GameObject[] _clears = new GameObject[3];
    /// <summary>-1 while no box of this row waits.</summary>
    private int _waitSlot = -1;
    /// <summary>The click that starts a wait also reads as Mouse0 down, so its frame is skipped.</summary>
    private int _waitFrame;

    internal VanillaBindEntry(VanillaBinds.Row row) : base(row.Action) { _row = row; }

    internal override void BuildRowInto(GameObject row, TMP_FontAsset font)
    {
        // Same geometry as KeyEntry's three slots, so the game's rows line up with the mods' ones.
        var lab = UI.Make("Label", row.transform);
        UI.Rt(lab).anchorMin = Vector2.zero; UI.Rt(lab).anchorMax = new Vector2(0.40f, 1f); UI.Rt(lab).offsetMin = UI.Rt(lab).offsetMax = Vector2.zero;
        var tm = UI.AddText(lab, Label, font, (int)Theme.Defaults["font-size-label"], new Color(0.88f, 0.88f, 0.88f), TextAlignmentOptions.MidlineLeft);
        tm.enableWordWrapping = false; tm.overflowMode = TextOverflowModes.Ellipsis;

        const float boxGap = 0.012f;
        var boxW = (1f - 0.40f - boxGap * 2) / 3;
        for (var i = 0; i < 3; i++)
        {
            var slot = i;
            var x0 = 0.40f + i * (boxW + boxGap);
            var box = UI.Make("Slot" + i, row.transform);
            var r = UI.Rt(box);
            r.anchorMin = new Vector2(x0, 0.14f); r.anchorMax = new Vector2(x0 + boxW, 0.86f);
            r.offsetMin = r.offsetMax = Vector2.zero;
            _bgs[i] = UI.AddImage(box, NormalBg, raycast: true);

            var bind = UI.Rt(UI.Make("Bind", box.transform));
            UI.Stretch(bind, 0, 14, 0, 0);
            Clicks.Register(bind, () => StartWaiting(slot));

            var txtGo = UI.Make("Text", box.transform);
            UI.Stretch(UI.Rt(txtGo), 4f, 16f, 0, 0);
            _texts[i] = UI.AddText(txtGo, "", font, 12, new Color(1f, 0.82f, 0.3f), TextAlignmentOptions.MidlineLeft);
            _texts[i].enableWordWrapping = false; _texts[i].overflowMode = TextOverflowModes.Ellipsis;

            var clr = UI.Make("Clear", box.transform);
            var cr = UI.Rt(clr); cr.anchorMin = cr.anchorMax = cr.pivot = Vector2.one;
            cr.sizeDelta = new Vector2(14, 16); cr.anchoredPosition = Vector2.zero;
            UI.AddText(clr, "x", font, 11, new Color(0.85f, 0.5f, 0.5f), TextAlignmentOptions.Center);
            Clicks.Register(cr, () => Clear(slot));
            _clears[i] = clr;
        }
        Show();
    }

    /// <summary>Paints the boxes from the row's slots, which VanillaBinds refills after each change.</summary>
    private void Show()
    {
        for (var i = 0; i < 3; i++)
        {
            if (_texts[i] == null) continue;
            _texts[i].text = i == _waitSlot ? "…" : _row.Slots[i].Display;
            _bgs[i].color = i == _waitSlot ? ListeningBg : NormalBg;
            // The clear "x" shows only while the slot is bound.
            _clears[i].SetActive(_row.Slots[i].MapId != 0);
        }
    }

    private void StartWaiting(int slot)
    {
        // Only one box waits at a time, here or in a KeyEntry.
        if (KeyEntry.AnyWaiting) return;
        _waitSlot = slot;
        _waitFrame = Time.frameCount;
        ConfigBehaviour.VanillaListening = true;
        Show();
    }

    internal override void EndInteraction()
    {
        if (_waitSlot < 0) return;
        _waitSlot = -1;
        ConfigBehaviour.VanillaListening = false;
        Show();
    }

    private void Clear(int slot)
    {
        EndInteraction();
        VanillaBinds.TryClear(_row, slot);
        Show();
    }

    /// <summary>Called after VanillaBinds.RestoreDefaults, to show the defaults.</summary>
    internal override void RestoreDefault()
    {
        EndInteraction();
        VanillaBinds.FillSlots(_row);
        Show();
    }

    internal override void OnUpdate()
    {
        if (_waitSlot < 0) return;
        // Esc only cancels the wait, not the panel.
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            ConfigBehaviour.ConsumeEsc();
            EndInteraction();
            return;
        }
        if (Time.frameCount == _waitFrame) return;
        // Keyboard boxes take no mouse buttons, the mouse box only mouse buttons.
        var slot = _waitSlot;
        var pressed = KeyCapture.PollDown(kc => KeyCapture.IsMouse(kc) == (slot == MouseSlot));
        if (pressed == KeyCode.None) return;
        EndInteraction();
        VanillaBinds.TryWrite(_row, slot, pressed);
        Show();
    }
}
