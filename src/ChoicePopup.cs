/*
 * Builds a modal picker once, hidden inside a given panel, and reuses it for each show. Open sets
 * the title, filter chips, list insets and row height for one set of options, then shows the
 * popup. Tick, which the host must call every frame, turns keys, typing, the wheel and clicks into
 * changes of the query, tags, highlight or scroll. Data moves one way: Refilter rebuilds the list
 * of matching option indices and the highlight, ScrollTo fixes the scroll offset, and Draw copies
 * both onto the pooled rows and the footer. A pick hides the popup before the stored callback runs
 * with the chosen key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelonLoader;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Il2CppTMPro;

namespace ValneTra.Config;

// The searchable catalog opened by ChoiceRow: title, a search line, multi-select
// filter chips, a virtualized list, and a footer count.
//
// The list is virtualized: a small fixed pool of rows, sized from the list height, is
// laid out at content_y = index * rowHeight - scroll and re-pointed at whichever
// entries are in view. Scroll is kept locally rather than through a ScrollRect.
//
// Search is a private char buffer fed from Input.inputString; the filter runs on
// every keystroke.
internal sealed class ChoicePopup
{
    const float BoxW = 640f;
    /// <summary>
    /// Side inset shared by the title, search field, chips, list and footer.
    /// </summary>
    const float Pad = 14f;
    const float WheelStep = 40f;   // px per wheel notch

    readonly GameObject _root;
    readonly RectTransform _boxRt;
    readonly RectTransform _viewportRt;
    readonly RectTransform _contentRt;
    readonly RectTransform _chipsRt;
    readonly TextMeshProUGUI _title;
    readonly TextMeshProUGUI _search;
    readonly TextMeshProUGUI _footer;
    readonly TMP_FontAsset _font;
    /// <summary>
    /// Box height, never below 240px whatever the caller passes.
    /// </summary>
    readonly float _boxH;

    /// <summary>
    /// The row that opened the popup. CloseIfOwner compares it by reference, so a row can only
    /// close a popup it opened itself.
    /// </summary>
    ChoiceRow _owner;
    /// <summary>
    /// Key of the current value. Draw marks it with a dot and gold text, and Open starts the
    /// highlight on it. Picking here does not update it.
    /// </summary>
    string _selectedKey;
    Action<string> _onChosen;
    bool _searchable;
    float _offset;                     // content scroll, px down from the top
    /// <summary>
    /// Mouse position at the previous Tick. It tells real pointer movement apart from a cursor
    /// resting where the popup opened.
    /// </summary>
    Vector2 _lastMouse;

    readonly List<RowView> _pool = new List<RowView>();
    /// <summary>
    /// One entry per filter chip: its rect, its background and text (both recoloured by Refilter)
    /// and the tag it toggles.
    /// </summary>
    readonly List<(RectTransform Rt, Image Img, TextMeshProUGUI Text, string Tag)> _chips =
        new List<(RectTransform Rt, Image Img, TextMeshProUGUI Text, string Tag)>();
    /// <summary>
    /// Tags switched on. An option passes the tag filter when it carries any one of them.
    /// </summary>
    readonly HashSet<string> _activeTags = new HashSet<string>();
    IReadOnlyList<Option> _all = Array.Empty<Option>();
    /// <summary>
    /// Indices into _all of the options that pass the filter, in their original order. The
    /// highlight, the scroll offset and the pool rows all count positions in this list, not in
    /// _all.
    /// </summary>
    readonly List<int> _shown = new List<int>();
    string _query = "";

    public bool IsOpen => _root != null && _root.activeSelf;

    public ChoicePopup(Transform panel, TMP_FontAsset font, float boxHeight, float centerY)
    {
        _font = font;
        // Example: a boxHeight of 180 still gives a 240px box.
        _boxH = Mathf.Max(240f, boxHeight);

        // Full-panel backdrop dimmed to 55% black. In Tick, a click on it (outside the box) closes
        // the popup.
        _root = UI.Make("ChoicePopup", panel);
        UI.Stretch(UI.Rt(_root));
        UI.AddImage(_root, new Color(0f, 0f, 0f, 0.55f));

        var box = UI.Make("Box", _root.transform);
        _boxRt = UI.Rt(box);
        _boxRt.anchorMin = _boxRt.anchorMax = new Vector2(0.5f, 0.5f);
        _boxRt.sizeDelta = new Vector2(BoxW, _boxH);
        // centerY shifts the box vertically from the panel's centre.
        _boxRt.anchoredPosition = new Vector2(0f, centerY);
        UI.AddImage(box, new Color(0.085f, 0.085f, 0.1f, 1f));

        var edge = UI.Make("Edge", box.transform);
        // A 2px accent strip along the box's top edge. Passing false leaves it out of raycasts.
        UI.PlaceFromTop(UI.Rt(edge), 0f, 2f);
        UI.AddImage(edge, new Color(1f, 0.82f, 0.3f, 0.8f), false);

        var titleGo = UI.Make("Title", box.transform);
        UI.PlaceFromTop(UI.Rt(titleGo), 10f, 26f, Pad, Pad);
        _title = UI.AddText(titleGo, "", font, (int)Theme.Defaults["font-size-label"] + 2,
            new Color(1f, 0.82f, 0.3f), TextAlignmentOptions.MidlineLeft);
        _title.fontStyle = FontStyles.Bold;
        _title.enableWordWrapping = false;
        _title.overflowMode = TextOverflowModes.Ellipsis;

        var searchBg = UI.Make("Search", box.transform);
        // The search field spans 42 to 72px below the box top. Open hides it when the list is not
        // searchable.
        UI.PlaceFromTop(UI.Rt(searchBg), 42f, 30f, Pad, Pad);
        UI.AddImage(searchBg, new Color(0.16f, 0.16f, 0.18f, 0.95f));
        var st = UI.Make("Text", searchBg.transform);
        UI.Stretch(UI.Rt(st), 10f, 10f);
        _search = UI.AddText(st, "", font, (int)Theme.Defaults["font-size-value"], Color.white,
            TextAlignmentOptions.MidlineLeft);
        _search.enableWordWrapping = false;
        _search.overflowMode = TextOverflowModes.Ellipsis;

        var chipsGo = UI.Make("Filters", box.transform);            // re-anchored by Open
        _chipsRt = UI.Rt(chipsGo);
        UI.PlaceFromTop(_chipsRt, 80f, 26f, Pad, Pad);

        var vp = UI.Make("List", box.transform);                     // anchored by Open
        _viewportRt = UI.Rt(vp);
        vp.AddComponent<RectMask2D>();
        // Content is a zero-height strip pinned to the viewport's top edge. Pooled rows are placed
        // relative to that edge, and the viewport's RectMask2D clips any part that sticks out.
        var content = UI.Make("Content", vp.transform);
        _contentRt = UI.Rt(content);
        _contentRt.anchorMin = new Vector2(0f, 1f);
        _contentRt.anchorMax = new Vector2(1f, 1f);
        _contentRt.pivot = new Vector2(0.5f, 1f);
        _contentRt.offsetMin = _contentRt.offsetMax = Vector2.zero;

        var foot = UI.Make("Footer", box.transform);
        var footRt = UI.Rt(foot);
        // The footer spans 6 to 26px above the box bottom. The list ends 32px above the bottom to
        // leave room for it.
        footRt.anchorMin = new Vector2(0f, 0f);
        footRt.anchorMax = new Vector2(1f, 0f);
        footRt.pivot = new Vector2(0.5f, 0f);
        footRt.offsetMin = new Vector2(Pad, 6f);
        footRt.offsetMax = new Vector2(-Pad, 26f);
        _footer = UI.AddText(foot, "", font, (int)Theme.Defaults["font-size-small"],
            new Color(0.55f, 0.55f, 0.6f));

        // Starts hidden; nothing appears until Open.
        _root.SetActive(false);
    }

    /// <summary>
    /// Each call resets the query and the active tags and rebuilds the chips and the row pool. Only
    /// the reusable objects from an earlier opening carry over.
    /// </summary>
    public void Open(ChoiceRow owner, string title, IReadOnlyList<Option> options,
        string selectedKey, bool searchable, IReadOnlyList<string> filterTags, Action<string> onChosen)
    {
        _owner = owner;
        // Null options count as an empty list, so the footer reads "0 items".
        _all = options ?? Array.Empty<Option>();
        _selectedKey = selectedKey;
        _onChosen = onChosen;
        _searchable = searchable;
        _query = "";
        _activeTags.Clear();

        _title.text = title;
        BuildChips(filterTags);

        bool hasChips = _chips.Count > 0;
        // Distance from the box top to the list: 42px for the title, plus 38 for the search row,
        // plus 34 for the chip row. Example: searchable with chips gives 114; neither gives 42.
        float topInset = (searchable ? 42f + 38f : 42f) + (hasChips ? 34f : 0f);
        _search.transform.parent.gameObject.SetActive(searchable);
        _chipsRt.gameObject.SetActive(hasChips);
        // Without a search field, the chips move up into the search row's slot at 42px.
        UI.PlaceFromTop(_chipsRt, searchable ? 80f : 42f, 26f, Pad, Pad);

        _viewportRt.anchorMin = Vector2.zero;
        _viewportRt.anchorMax = Vector2.one;
        _viewportRt.offsetMin = new Vector2(Pad, 32f);
        _viewportRt.offsetMax = new Vector2(-Pad, -topInset);

        // Must be set before BuildPool, which sizes the pool and lays out each row's label and
        // description from it.
        _rowH = _all.Any(o => !string.IsNullOrEmpty(o.Description)) ? 46f : 32f;
        BuildPool();

        _root.SetActive(true);
        // Float above the other children of the panel.
        _root.transform.SetAsLastSibling();

        // keepSelected lands the highlight on the current value and centres it. If that key is not
        // among the shown options, the highlight falls back to the first row.
        Refilter(keepSelected: true);
        UpdateSearchText();

        // Baseline so the first Tick's hover check sees no movement.
        _lastMouse = Input.mousePosition;
    }

    internal void SetQuery(string query)
    {
        // A query change drops keepSelected, so the highlight jumps to the first match and the
        // list returns to the top.
        _query = query ?? "";
        UpdateSearchText();
        Refilter(keepSelected: false);
    }

    internal void MoveHighlight(int shownIndex)
    {
        // Does nothing when no option matches. Otherwise the index is clamped into the shown list,
        // and the non-centring ScrollTo scrolls only as far as needed.
        if (_shown.Count == 0) return;
        _highlight = Mathf.Clamp(shownIndex, 0, _shown.Count - 1);
        ScrollTo(_highlight);
        Draw();
    }

    internal void ToggleFilter(string tag)
    {
        // Remove returns false when the tag was off, so the same call switches a tag either way.
        if (!_activeTags.Remove(tag)) _activeTags.Add(tag);
        Refilter(keepSelected: true);
    }

    internal void PickHighlighted()
    {
        // Does nothing when the highlight is -1, which happens only for an empty list.
        if (_highlight < 0 || _highlight >= _shown.Count) return;
        string picked = _all[_shown[_highlight]].Key;
        // The callback is copied first because Close clears _onChosen.
        var cb = _onChosen;
        Close();
        // A throwing callback is logged as a warning and swallowed; the popup is already closed.
        try { cb?.Invoke(picked); }
        catch (Exception e) { MelonLogger.Warning($"[POGConfig] choice '{picked}': {e.Message}"); }
    }

    public void CloseIfOwner(ChoiceRow row)
    {
        if (IsOpen && ReferenceEquals(_owner, row)) Close();
    }

    public void Close()
    {
        // Hides the popup and drops the owner and callback. Chips, pool and query stay until the
        // next Open rebuilds them, and a second call does no harm.
        if (_root != null)
        {
            _root.SetActive(false);
        }
        _owner = null;
        _onChosen = null;
    }

    // ---- Data / filtering ------------------------------------------------

    void BuildChips(IReadOnlyList<string> tags)
    {
        // Old chips are destroyed and the list is cleared at once. Destroy only takes effect at
        // the end of the frame, but the cleared list means stale chips are never hit-tested.
        foreach (var c in _chips) UnityEngine.Object.Destroy(c.Rt.gameObject);
        _chips.Clear();
        // With null tags there are no chips, so Open hides the chip row and gives its height to
        // the list.
        if (tags == null) return;
        float x = 0f;
        foreach (string tag in tags)
        {
            var go = UI.Make("Chip_" + tag, _chipsRt.transform);
            var rt = UI.Rt(go);
            var img = UI.AddImage(go, new Color(0.16f, 0.16f, 0.18f, 0.95f));
            var tgo = UI.Make("Text", go.transform);
            UI.Stretch(UI.Rt(tgo), 10f, 10f);
            var t = UI.AddText(tgo, tag, _font, (int)Theme.Defaults["font-size-small"],
                new Color(0.8f, 0.8f, 0.82f), TextAlignmentOptions.Center);
            t.enableWordWrapping = false;
            // Width is the text width plus 24px, clamped to 60–260. Example: a 50px tag gives a
            // 74px chip; a 20px tag gives a 60px one.
            float w = Mathf.Clamp(t.GetPreferredValues(tag).x + 24f, 60f, 260f);
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 0.5f);
            rt.pivot = new Vector2(0f, 0.5f);
            rt.sizeDelta = new Vector2(w, 24f);
            rt.anchoredPosition = new Vector2(x, 0f);
            // Chips run left to right in one row with 8px gaps and no wrapping.
            x += w + 8f;
            _chips.Add((rt, img, t, tag));
        }
    }

    bool Matches(Option o)
    {
        // The tag filter runs before the query check.
        if (_activeTags.Count > 0 && !o.Tags.Any(_activeTags.Contains)) return false;
        if (string.IsNullOrEmpty(_query)) return true;
        // Case-insensitive substring search over label, key, description and tags.
        string q = _query.ToLowerInvariant();
        return (o.Label ?? "").ToLowerInvariant().Contains(q)
            || (o.Key ?? "").ToLowerInvariant().Contains(q)
            || (o.Description ?? "").ToLowerInvariant().Contains(q)
            || o.Tags.Any(t => t.ToLowerInvariant().Contains(q));
    }

    // ---- Virtualized list ------------------------------------------------
    //
    // Scroll is kept locally: the content is placed once, scrolled by moving the
    // pooled rows, and the rows are re-pointed at what sits under the viewport each Draw().

    // Row height. 32px when every option is plain; 46px (label line + a second, smaller
    // line underneath) when any option carries a description.
    float _rowH = 32f;

    int _highlight = -1;

    void Refilter(bool keepSelected)
    {
        // Rescans every option on each call, including every keystroke.
        _shown.Clear();
        for (int i = 0; i < _all.Count; i++)
            if (Matches(_all[i])) _shown.Add(i);

        // FindIndex gives a position in _shown. It is -1 when the selected key was filtered out or
        // keepSelected is false.
        int hi = keepSelected ? _shown.FindIndex(i => _all[i].Key == _selectedKey) : -1;
        _highlight = hi >= 0 ? hi : (_shown.Count > 0 ? 0 : -1);
        // Starts an empty result at the top. When there is a highlight, the centring call below
        // overrides this.
        _offset = 0f;
        if (_highlight >= 0) ScrollTo(_highlight, center: true);

        // Chip colours are refreshed here, which is how ToggleFilter shows a chip's new state.
        foreach (var c in _chips)
        {
            bool on = _activeTags.Contains(c.Tag);
            c.Img.color = on ? new Color(0.36f, 0.28f, 0.08f) : new Color(0.16f, 0.16f, 0.18f, 0.95f);
            c.Text.color = on ? new Color(1f, 0.85f, 0.4f) : new Color(0.8f, 0.8f, 0.82f);
        }
        Draw();
    }

    float ViewportH => Mathf.Max(1f, _viewportRt.rect.height);
    /// <summary>
    /// Example: 100 shown rows at 32px in a 426px viewport give 3200 - 426 = 2774. A list shorter
    /// than the viewport gives 0.
    /// </summary>
    float MaxOffset => Mathf.Max(0f, _shown.Count * _rowH - ViewportH);

    // Pool sized from the viewport height; rebuilt on every Open since the row height and the
    // viewport's top inset may change.
    void BuildPool()
    {
        // Example: a 500px box without search or chips has a 426px viewport; 32px rows need
        // ceil(426 / 32) + 2 = 16 rows.
        int need = Mathf.CeilToInt(Mathf.Max(_rowH, ViewportH) / _rowH) + 2;   // visible + 1 buffer each side
        // Old rows are destroyed before the new pool is made.
        foreach (var old in _pool) UnityEngine.Object.Destroy(old.Rt.gameObject);
        _pool.Clear();
        for (int i = 0; i < need; i++)
        {
            var go = UI.Make("Item" + i, _contentRt.transform);
            var rt = UI.Rt(go);
            var row = new RowView { Rt = rt };
            row.Bg = UI.AddImage(go, new Color(0f, 0f, 0f, 0f));

            var markGo = UI.Make("Mark", go.transform);
            var markRt = UI.Rt(markGo);
            markRt.anchorMin = new Vector2(0f, 0f);
            markRt.anchorMax = new Vector2(0f, 1f);
            markRt.pivot = new Vector2(0f, 0.5f);
            markRt.sizeDelta = new Vector2(20f, 0f);
            markRt.anchoredPosition = new Vector2(4f, 0f);
            row.Mark = UI.AddText(markGo, "", _font, (int)Theme.Defaults["font-size-label"],
                new Color(1f, 0.82f, 0.3f), TextAlignmentOptions.Center);

            // Compares against the 40px WheelStep constant: true for 46px rows, false for 32px
            // ones. Two-line rows put the label in the top 55% and the description in the bottom
            // 45%.
            bool twoLine = _rowH > WheelStep;   // rows with descriptions
            var labelGo = UI.Make("Label", go.transform);
            var lrt = UI.Rt(labelGo);
            lrt.anchorMin = new Vector2(0f, twoLine ? 0.45f : 0f);
            lrt.anchorMax = Vector2.one;
            // The 26px left inset leaves room for the 20px mark column placed at x=4.
            lrt.offsetMin = new Vector2(26f, 0f);
            lrt.offsetMax = new Vector2(-8f, 0f);
            row.Label = UI.AddText(labelGo, "", _font, (int)Theme.Defaults["font-size-label"],
                new Color(0.9f, 0.9f, 0.9f));
            row.Label.enableWordWrapping = false;
            row.Label.overflowMode = TextOverflowModes.Ellipsis;
            if (twoLine) row.Label.alignment = TextAlignmentOptions.BottomLeft;

            var descGo = UI.Make("Desc", go.transform);
            var drt = UI.Rt(descGo);
            drt.anchorMin = Vector2.zero;
            drt.anchorMax = new Vector2(1f, 0.45f);
            drt.offsetMin = new Vector2(26f, 2f);
            drt.offsetMax = new Vector2(-8f, 0f);
            row.Desc = UI.AddText(descGo, "", _font, (int)Theme.Defaults["font-size-small"],
                new Color(0.58f, 0.58f, 0.62f), TextAlignmentOptions.TopLeft);
            row.Desc.enableWordWrapping = false;
            row.Desc.overflowMode = TextOverflowModes.Ellipsis;
            // Single-line rows hide the description so the label fills the row.
            descGo.SetActive(twoLine);

            _pool.Add(row);
        }
    }

    void ScrollTo(int shownIndex, bool center = false)
    {
        // The row's span in content pixels. Example: 32px rows, index 20 covers 640 to 672.
        float top = shownIndex * _rowH;
        float bottom = top + _rowH;
        float vh = ViewportH;
        // Centred example with a 426px viewport: 640 - (426 - 32) / 2 = 443.
        if (center) _offset = top - (vh - _rowH) * 0.5f;
        else if (top < _offset) _offset = top;
        else if (bottom > _offset + vh) _offset = bottom - vh;
        // The clamp means rows near either end can't actually be centred.
        _offset = Mathf.Clamp(_offset, 0f, MaxOffset);
    }

    // Re-point the pool at whatever sits under the viewport. Called on scroll steps,
    // highlight moves and refilters — never per frame.
    void Draw()
    {
        // Example: offset 50 with 32px rows gives firstSlot 1, placed at 32 - 50 = -18, so its top
        // 18px is clipped by the mask. The pool's two spare rows cover the partly visible rows at
        // both ends.
        int firstSlot = Mathf.Max(0, Mathf.FloorToInt(_offset / _rowH));
        for (int p = 0; p < _pool.Count; p++)
        {
            var row = _pool[p];
            int idx = firstSlot + p;
            // Rows past the end are hidden and set to -1 so RowAt ignores them.
            if (idx >= _shown.Count) { row.Rt.gameObject.SetActive(false); row.Shown = -1; continue; }
            row.Rt.gameObject.SetActive(true);
            row.Shown = idx;
            // Drawn 2px shorter than the row pitch, leaving a gap between rows.
            UI.PlaceFromTop(row.Rt, idx * _rowH - _offset, _rowH - 2f);

            var o = _all[_shown[idx]];
            // Gold text and the dot follow the selected key; the highlight only changes the
            // background.
            bool sel = o.Key == _selectedKey;
            row.Label.text = o.Label;
            row.Label.color = sel ? new Color(1f, 0.82f, 0.3f) : new Color(0.9f, 0.9f, 0.9f);
            row.Desc.text = o.Description ?? "";
            row.Mark.text = sel ? "•" : "";
            row.Bg.color = idx == _highlight
                ? new Color(0.24f, 0.2f, 0.1f, 1f)
                : new Color(1f, 1f, 1f, 0.03f);
        }
        // The "N of M" form appears whenever the filter hides at least one option.
        _footer.text = _shown.Count == _all.Count
            ? $"{_all.Count} items   ·   Up/Down, Enter to pick, Esc to close"
            : $"{_shown.Count} of {_all.Count} items   ·   Up/Down, Enter to pick, Esc to close";
    }

    void UpdateSearchText()
    {
        if (!_searchable) return;
        // A trailing "|" acts as the cursor; an empty query shows a grey rich-text placeholder.
        _search.text = _query.Length > 0 ? _query + "|" : "<color=#8c8c94>Type to search…</color>";
    }

    // ---- Input -----------------------------------------------------------

    // Esc here is consumed AND closes the popup, so no other Esc handler
    // acts on the same key press.
    public void Tick()
    {
        // Returns at once when the popup is closed.
        if (!IsOpen) return;

        if (Input.GetKeyDown(KeyCode.Escape))
        {
            ConfigBehaviour.ConsumeEsc();
            Close();
            return;
        }
        // Enter returns before typing and mouse handling, so characters and clicks from the same
        // frame are dropped.
        if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
        {
            PickHighlighted();
            return;
        }

        int move = 0;
        if (Input.GetKeyDown(KeyCode.DownArrow)) move = +1;
        else if (Input.GetKeyDown(KeyCode.UpArrow)) move = -1;
        else if (Input.GetKeyDown(KeyCode.PageDown)) move = Mathf.Max(1, Mathf.FloorToInt(ViewportH / _rowH) - 1);
        else if (Input.GetKeyDown(KeyCode.PageUp)) move = -Mathf.Max(1, Mathf.FloorToInt(ViewportH / _rowH) - 1);
        else if (Input.GetKeyDown(KeyCode.Home)) move = int.MinValue;
        else if (Input.GetKeyDown(KeyCode.End)) move = int.MaxValue;
        if (move != 0 && _shown.Count > 0)
        {
            // Long arithmetic with a final clamp keeps the target within the shown list. Math.Max
            // treats a -1 highlight as 0.
            long target = move == int.MinValue ? 0
                : move == int.MaxValue ? _shown.Count - 1
                : Math.Max(0, _highlight) + (long)move;
            MoveHighlight((int)Math.Max(0, Math.Min(_shown.Count - 1, target)));
        }

        if (_searchable)
        {
            // Typed characters arrive through Input.inputString, so capital letters
            // and shifted symbols come out correct without tracking modifiers.
            bool changed = false;
            foreach (char c in Input.inputString)
            {
                // Backspace removes the last character. Other control characters are ignored, and
                // printable ones are appended.
                if (c == '\b') { if (_query.Length > 0) { _query = _query.Substring(0, _query.Length - 1); changed = true; } }
                else if (c == '\n' || c == '\r') { /* Enter handled above */ }
                else if (c >= ' ') { _query += c; changed = true; }
            }
            // Refilters once per frame, after all of the frame's characters are applied.
            if (changed) SetQuery(_query);
        }

        // Wheel + click. Hover highlight is gated on real mouse travel so the
        // toggle-open point under the cursor doesn't steal the highlight.
        Vector2 mp = Input.mousePosition;
        bool inViewport = ConfigBehaviour.HitTest(_viewportRt, mp);
        float scroll = Input.mouseScrollDelta.y;
        if (inViewport && Mathf.Abs(scroll) > 0.001f)
        {
            // A positive delta (wheel up) lowers the offset by 40px per notch. The highlight does
            // not move.
            _offset = Mathf.Clamp(_offset - scroll * WheelStep, 0f, MaxOffset);
            Draw();
        }
        // Counts as movement only beyond 1px since the last frame.
        if (inViewport && ((mp - _lastMouse).sqrMagnitude > 1f))
        {
            var hit = RowAt(mp);
            if (hit != null && hit.Shown != _highlight) { _highlight = hit.Shown; Draw(); }
        }
        _lastMouse = mp;

        if (!Input.GetMouseButtonDown(0)) return;
        // A click outside the box closes the popup without a pick.
        if (!ConfigBehaviour.HitTest(_boxRt, mp)) { Close(); return; }
        // Chips are checked before rows, so a click triggers only one action.
        foreach (var c in _chips)
            if (ConfigBehaviour.HitTest(c.Rt, mp)) { ToggleFilter(c.Tag); return; }
        if (inViewport)
        {
            var row = RowAt(mp);
            // Clicking a row picks it directly, which also closes the popup.
            if (row != null) { _highlight = row.Shown; PickHighlighted(); }
        }
    }

    // The live pooled row under the point, or null. Pooled rects are siblings, so
    // mapping a point to a row is a hit test over the live rows rather than arithmetic.
    RowView RowAt(Vector2 mp)
        => _pool.FirstOrDefault(v => v.Shown >= 0 && v.Rt.gameObject.activeSelf && ConfigBehaviour.HitTest(v.Rt, mp));

    /// <summary>
    /// One reusable list row. Shown ties it to a position in _shown for hover and click handling.
    /// </summary>
    sealed class RowView
    {
        public RectTransform Rt;
        public Image Bg;
        public TextMeshProUGUI Label;
        public TextMeshProUGUI Desc;
        public TextMeshProUGUI Mark;
        public int Shown = -1;      // shown-list index, -1 when the row is idle
    }
}
