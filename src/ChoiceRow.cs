/*
 * Shows one setting as a labelled row whose right side displays the current choice and opens the
 * shared popup when clicked. Reads and writes go only through the supplied getter and setter.
 * BindPrefs may wrap the setter so every later pick is also saved. BuildRowInto creates the text
 * and button that Refresh and OnUpdate keep in step with the getter, and OnUpdate polls each frame
 * so changes made elsewhere still show. CaptureDefault must run before RestoreDefault, which does
 * nothing until a default has been captured.
 */
namespace ValneTra.Config;

using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppTMPro;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A setting chosen from a list: a label on the left, the current choice on the right;
/// click it to open the searchable popup. Choices may carry descriptions and tags.
/// Bind <c>Get</c>/<c>Set</c> to any setting layer, e.g. preferences via <see cref="Saved"/>.
/// </summary>
public class ChoiceRow : ConfigEntry
{
    /// <summary>Offer the popup's search box once a list is this long, unless the row says.</summary>
    private const int AutoSearchFrom = 10;

    /// <summary>
    /// Height of the label band at the top of a described row; the description and button are laid
    /// out against it.
    /// </summary>
    private const float TopLine = 36f;

    private readonly Func<string> _get;

    /// <summary>
    /// Not readonly because BindPrefs replaces it with a wrapper that also saves the value.
    /// </summary>
    private Action<string> _set;

    /// <summary>
    /// Evaluated on every use, so a list built from a delegate can change between popup openings.
    /// </summary>
    private readonly Func<IReadOnlyList<Option>> _options;

    private string _prefKey;

    /// <summary>
    /// Null lets OpenList decide from the list length; a value forces the search box on or off.
    /// </summary>
    private bool? _searchable;

    private readonly List<string> _filters = new();

    private string _description;

    private TextMeshProUGUI _valueTmp;

    private TextMeshProUGUI _descTmp;

    private RectTransform _buttonRt;

    /// <summary>
    /// Key last written into the value text; OnUpdate compares the getter with it to spot outside
    /// changes.
    /// </summary>
    private string _shownKey;

    /// <summary>
    /// Stays null until CaptureDefault runs, which RestoreDefault treats as no default.
    /// </summary>
    private string _defaultKey;

    /// <summary>
    /// Plain strings become options whose key and label are the same string.
    /// </summary>
    public ChoiceRow(string label, Func<string> get, Action<string> set, params string[] options)
        : this(label, get, set, (options ?? Array.Empty<string>()).Select(o => new Option(o)).ToList())
    {
    }

    public ChoiceRow(string label, Func<string> get, Action<string> set, IEnumerable<Option> options)
        : this(label, get, set, Fixed(options))
    {
    }

    /// <summary>
    /// Null arguments are replaced with an empty getter, a no-op setter and an empty list, so later
    /// calls need no null checks.
    /// </summary>
    public ChoiceRow(string label, Func<string> get, Action<string> set, Func<IReadOnlyList<Option>> options)
        : base(label)
    {
        _get = get ?? (() => "");
        _set = set ?? (_ => { });
        _options = options ?? (() => Array.Empty<Option>());
    }

    private static Func<IReadOnlyList<Option>> Fixed(IEnumerable<Option> options)
    {
        // Copied once, so later changes to the source sequence are not seen.
        var fixedList = (options ?? Enumerable.Empty<Option>()).ToList();
        return () => fixedList;
    }

    /// <summary>Load/persist this row's choice under a key in the registry's category.</summary>
    public ChoiceRow Saved(string prefKey)
    {
        _prefKey = prefKey;
        return this;
    }

    /// <summary>Force the popup's search box on or off (default: on once the list is long).</summary>
    public ChoiceRow Searchable(bool on = true)
    {
        _searchable = on;
        return this;
    }

    /// <summary>Filter tags handed to the popup.</summary>
    public ChoiceRow Filters(params string[] tags)
    {
        _filters.Clear();
        if (tags != null)
        {
            _filters.AddRange(tags);
        }
        return this;
    }

    /// <summary>Explain the setting in small text under its label.</summary>
    public ChoiceRow Description(string text)
    {
        _description = text;
        return this;
    }

    /// <summary>
    /// Starting height: 40 for a single line, 56 with a description, before MeasureHeight corrects
    /// for wrapping.
    /// </summary>
    public override float Height => string.IsNullOrEmpty(_description) ? 40f : 56f;

    internal override float MeasureHeight(float width, float placedHeight)
    {
        if (_descTmp == null)
        {
            return placedHeight;
        }
        // Description wraps under the label: its measured height may make the row taller
        // than the layout assumed.
        var descHeight = _descTmp.GetPreferredValues(_description, Mathf.Max(50f, width - 4f), 0f).y;
        return Mathf.Max(placedHeight, TopLine + descHeight + 6f);
    }

    internal IReadOnlyList<Option> CurrentOptions()
    {
        try
        {
            // A throwing or null option source gives an empty list, so the row and popup still
            // work.
            return _options() ?? Array.Empty<Option>();
        }
        catch (Exception ex)
        {
            MelonLogger.Warning($"[POGConfig] '{Label}' options: {ex.Message}");
            return Array.Empty<Option>();
        }
    }

    private string LabelFor(string key)
    {
        var hit = CurrentOptions().FirstOrDefault(o => o.Key == key);
        // A key missing from the list shows as itself, or as a dash when it is empty.
        return hit?.Label ?? (string.IsNullOrEmpty(key) ? "—" : key);
    }

    internal override void CaptureDefault() => _defaultKey = _get();

    internal override void RestoreDefault()
    {
        if (_defaultKey != null)
        {
            // Goes through Choose, so a prefs-wrapped setter also saves the restored value.
            Choose(_defaultKey);
        }
    }

    internal override void EndInteraction() => ConfigBehaviour.Popup?.CloseIfOwner(this);

    internal override void BindPrefs(MelonPreferences_Category cat)
    {
        if (_prefKey == null)
        {
            return;
        }
        // The pref starts out at the current getter value if nothing has been stored yet.
        var pref = Prefs.Entry(cat, _prefKey, _get() ?? "");
        // A stored key that is no longer one of the options is not applied.
        if (CurrentOptions().Any(o => o.Key == pref.Value))
        {
            _set(pref.Value);
        }
        // Layer over the active setter so it keeps working alongside the saved value.
        var orig = _set;
        _set = v =>
        {
            orig(v);
            pref.Value = v;
            Prefs.MarkDirty();
        };
    }

    internal override void BuildRowInto(GameObject row, TMP_FontAsset font)
    {
        bool hasDesc = !string.IsNullOrEmpty(_description);

        var labelGo = UI.Make("Label", row.transform);
        var labelRt = UI.Rt(labelGo);
        // With a description, the label keeps to the top band and the description fills the rest
        // below it.
        if (hasDesc)
        {
            labelRt.anchorMin = new Vector2(0, 1); labelRt.anchorMax = new Vector2(0.46f, 1);
            labelRt.pivot = new Vector2(0, 1);
            labelRt.offsetMin = new Vector2(0, -TopLine); labelRt.offsetMax = Vector2.zero;
        }
        else
        {
            labelRt.anchorMin = Vector2.zero; labelRt.anchorMax = new Vector2(0.46f, 1);
            labelRt.offsetMin = labelRt.offsetMax = Vector2.zero;
        }
        var labelTmp = UI.AddText(labelGo, Label, font, (int)Theme.Defaults["font-size-label"],
            new Color(0.88f, 0.88f, 0.88f), TextAlignmentOptions.MidlineLeft);
        labelTmp.enableWordWrapping = false; labelTmp.overflowMode = TextOverflowModes.Ellipsis;

        if (hasDesc)
        {
            var descGo = UI.Make("Description", row.transform);
            var rt = UI.Rt(descGo);
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(0, 2); rt.offsetMax = new Vector2(-4, -TopLine);
            _descTmp = UI.AddText(descGo, _description, font, (int)Theme.Defaults["font-size-small"],
                new Color(0.60f, 0.60f, 0.64f), TextAlignmentOptions.TopLeft);
            _descTmp.enableWordWrapping = true; _descTmp.overflowMode = TextOverflowModes.Overflow;
        }

        var btn = UI.Make("Choice", row.transform);
        _buttonRt = UI.Rt(btn);
        if (hasDesc)
        {
            _buttonRt.anchorMin = new Vector2(0.48f, 1); _buttonRt.anchorMax = new Vector2(1, 1);
            _buttonRt.pivot = new Vector2(0.5f, 0.5f);
            // Centred 18 below the top, which is the middle of the 36-high label band.
            _buttonRt.sizeDelta = new Vector2(0, 28); _buttonRt.anchoredPosition = new Vector2(0, -18);
        }
        else
        {
            _buttonRt.anchorMin = new Vector2(0.48f, 0.5f); _buttonRt.anchorMax = new Vector2(1, 0.5f);
            _buttonRt.pivot = new Vector2(0.5f, 0.5f);
            _buttonRt.sizeDelta = new Vector2(0, 28); _buttonRt.anchoredPosition = Vector2.zero;
        }
        UI.AddImage(btn, new Color(0.16f, 0.16f, 0.18f, 0.95f), raycast: true);

        var valueGo = UI.Make("Value", btn.transform);
        UI.Stretch(UI.Rt(valueGo), 10, 28, 0, 0);
        // Recorded with the first text so OnUpdate does not refresh on its first frame.
        _shownKey = _get();
        _valueTmp = UI.AddText(valueGo, LabelFor(_shownKey), font, (int)Theme.Defaults["font-size-value"],
            new Color(1f, 0.82f, 0.3f), TextAlignmentOptions.MidlineLeft);
        _valueTmp.enableWordWrapping = false; _valueTmp.overflowMode = TextOverflowModes.Ellipsis;
        var arrow = UI.Make("Arrow", btn.transform);
        var arrowRt = UI.Rt(arrow);
        arrowRt.anchorMin = new Vector2(1, 0); arrowRt.anchorMax = new Vector2(1, 1);
        arrowRt.pivot = new Vector2(1, 0.5f); arrowRt.sizeDelta = new Vector2(24, 0);
        arrowRt.anchoredPosition = new Vector2(-4, 0);
        UI.AddText(arrow, "▼", font, 10, new Color(1f, 0.82f, 0.3f), TextAlignmentOptions.Center);
        Clicks.Register(_buttonRt, OpenList);
    }

    internal void OpenList()
    {
        var popup = ConfigBehaviour.Popup;
        if (popup == null)
        {
            return;
        }
        var options = CurrentOptions();
        // Example: with no Searchable call, 12 options turn search on and 5 leave it off.
        bool search = _searchable ?? options.Count >= AutoSearchFrom;
        // The popup calls Choose back with the picked key, or with null when it is dismissed.
        popup.Open(this, Label, options, _get(), search, _filters, Choose);
    }

    private void Choose(string key)
    {
        if (key == null)
        {
            return; // backed out without a pick
        }
        // Skips the setter when the pick is unchanged, so a saved row does not rewrite its pref or
        // mark it dirty.
        if (key != _get())
        {
            _set(key);
        }
        // Runs even without a change so the text matches the getter after the popup closes.
        Refresh();
    }

    private void Refresh()
    {
        _shownKey = _get();
        if (_valueTmp != null)
        {
            _valueTmp.text = LabelFor(_shownKey);
        }
    }

    internal override void OnUpdate()
    {
        // Nothing to update until BuildRowInto has created the value text.
        if (_valueTmp == null)
        {
            return;
        }
        // The label lookup runs only when the value changes, not on every frame.
        if (_get() != _shownKey)
        {
            Refresh();
        }
    }
}
