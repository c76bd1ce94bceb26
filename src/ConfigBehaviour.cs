using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppGame.Menu;
using Il2CppTMPro;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;

namespace ValneTra.Config;

/// <summary>
/// The runner: saves preferences, shows the MODS button while the game's pause menu shows, and runs
/// the settings panel while it is open. One instance, made by PogConfigMelon; the static members are
/// how the game's callbacks and the entries reach it.
/// </summary>
public class ConfigBehaviour : MonoBehaviour
{
    /// <summary>Set once PogConfigState is injected; otherwise the panel opens as an overlay.</summary>
    internal static bool StateTypeRegistered;
    /// <summary>The frame the panel last closed on; the pause toggle of that frame is swallowed.</summary>
    internal static int LastCloseFrame = -1;
    /// <summary>True while the game-bindings section waits for a key.</summary>
    internal static bool VanillaListening;
    /// <summary>The searchable list that ChoiceRows open, made on the panel.</summary>
    internal static ChoicePopup Popup;

    private static readonly Color Gold = new(1f, 0.82f, 0.3f), ButtonBg = new(0.24f, 0.2f, 0.1f), Grey = new(0.6f, 0.6f, 0.64f);
    private const float WheelStep = 40f;

    private static ConfigBehaviour _instance;
    private static int _escFrame = -1;
    private static bool _hooked, _scaleChanged;

    private GameObject _canvas;
    private CanvasScaler _scaler;
    private RectTransform _modsButton;
    private TextMeshProUGUI _modsText;
    private GameObject _panel;
    private RectTransform _viewport, _content;
    private float _scroll, _contentHeight;
    private int _builtVersion = -1;
    // Every entry that has a row on the panel, the game's bindings included.
    private readonly List<ConfigEntry> _entries = new();
    private NetworkMenu _menu;
    private PogConfigState _state;

    public ConfigBehaviour(IntPtr ptr) : base(ptr) { _instance = this; }

    /// <summary>
    /// Escape belongs to the innermost open thing: while a popup, a key capture or a typed field is
    /// open, or once something consumed Escape this frame, nothing closes the panel. Checked again by
    /// each close path, since the game's menu may run before or after the runner.
    /// </summary>
    private static bool EscBlocked => _escFrame == Time.frameCount || (Popup != null && Popup.IsOpen)
        || KeyEntry.AnyWaiting || SliderEntry.AnyInputActive;

    internal static void ConsumeEsc() => _escFrame = Time.frameCount;

    /// <summary>The pause toggle while the panel is open.</summary>
    internal static void RequestClose()
    {
        if (!EscBlocked && _instance != null) _instance.Close();
    }

    internal static void OnGameCancel() => RequestClose();

    internal static void OnStateShowElements(bool show)
    {
        if (_instance == null || !POGConfig.PanelOpen) return;
        // The game hiding the state closes the panel.
        if (show) _instance._panel.SetActive(true);
        else _instance.Close();
    }

    /// <summary>
    /// Whether the point is on the object: active and inside its screen rect. Rows scrolled out of
    /// the list are hidden by its mask, so there only the visible part counts.
    /// </summary>
    internal static bool HitTest(RectTransform rt, Vector2 point)
    {
        if (rt == null || !rt.gameObject.activeInHierarchy || !Contains(rt, point)) return false;
        var list = _instance == null ? null : _instance._viewport;
        return list == null || !rt.IsChildOf(list) || Contains(list, point);
    }

    private static bool Contains(RectTransform rt, Vector2 p)
    {
        var c = new Vector3[4];
        rt.GetWorldCorners(c);
        return p.x >= c[0].x && p.x <= c[2].x && p.y >= c[0].y && p.y <= c[2].y;
    }

    private NetworkMenu Menu => _menu != null ? _menu : _menu = FindObjectOfType<NetworkMenu>();

    private void Update()
    {
        Prefs.Tick();
        if (_canvas == null) BuildCanvas();
        if (_builtVersion != POGConfig.RegistryVersion || _scaleChanged) BuildPanel();

        // A press is handled once: the one that opens the panel does not also reach it.
        if (!POGConfig.PanelOpen)
        {
            if (Input.GetMouseButtonDown(0) && HitTest(_modsButton, Input.mousePosition)) Open();
        }
        else UpdatePanel();

        // Last, so the button follows an open or close of this same frame.
        var menu = Menu;
        var showButton = menu != null && menu.currentState == menu.pauseMenu && !POGConfig.PanelOpen;
        // Read again on each showing, which is how the label follows the language when the
        // language event could not be attached.
        if (showButton && !_modsButton.gameObject.activeSelf) _modsText.text = ModsLabel.Current;
        _modsButton.gameObject.SetActive(showButton);
    }

    private void UpdatePanel()
    {
        // The popup, once open, takes all input.
        if (Popup.IsOpen) Popup.Tick();
        else
        {
            if (Input.GetMouseButtonDown(0)) DispatchClick(Input.mousePosition);
            Scroll(Input.mouseScrollDelta.y);
        }
        foreach (var e in _entries.ToList())
        {
            try { e.OnUpdate(); }
            catch (Exception ex) { MelonLogger.Warning($"[POGConfig] OnUpdate '{e.Label}': {ex.Message}"); }
        }
        if (Input.GetKeyDown(KeyCode.Escape) && !EscBlocked) Close();
    }

    private static void DispatchClick(Vector2 point)
    {
        foreach (var kv in Clicks.Map.ToList())
        {
            if (!HitTest(kv.Key, point)) continue;
            try { kv.Value(); }
            catch (Exception ex) { MelonLogger.Warning("[POGConfig] click: " + ex.Message); }
            return;
        }
    }

    private void Scroll(float wheel)
    {
        if (Mathf.Abs(wheel) < 0.001f || !HitTest(_viewport, Input.mousePosition)) return;
        _scroll = Mathf.Clamp(_scroll - wheel * WheelStep, 0f, Mathf.Max(0f, _contentHeight - _viewport.rect.height));
        _content.anchoredPosition = new Vector2(0f, _scroll);
    }

    private void Open()
    {
        POGConfig.SetPanelOpen(true);
        var menu = Menu;
        if (StateTypeRegistered && menu != null)
        {
            // The game then shows it through ShowElements and routes its cancel to it.
            if (_state == null) _state = menu.gameObject.AddComponent<PogConfigState>();
            menu.ChangeState(_state);
        }
        else _panel.SetActive(true);
    }

    private void Close()
    {
        if (!POGConfig.PanelOpen) return;
        EndInteractions();
        Popup?.Close();
        _panel.SetActive(false);
        POGConfig.SetPanelOpen(false);
        LastCloseFrame = Time.frameCount;
        // Back to the pause menu, unless the game already moved away from the state.
        var menu = Menu;
        if (menu != null && _state != null && menu.currentState == _state) menu.ChangeState(menu.pauseMenu);
    }

    private void EndInteractions()
    {
        foreach (var e in _entries)
        {
            try { e.EndInteraction(); }
            catch (Exception ex) { MelonLogger.Warning($"[POGConfig] EndInteraction '{e.Label}': {ex.Message}"); }
        }
    }

    /// <summary>The overlay canvas, above the game's, and the MODS button on it.</summary>
    private void BuildCanvas()
    {
        if (!_hooked)
        {
            _hooked = true;
            ModsLabel.Changed += () => { if (_instance != null && _instance._modsText != null) _instance._modsText.text = ModsLabel.Current; };
            Theme.ScaleChanged += () => _scaleChanged = true;
        }
        ModsLabel.EnsureSubscribed();

        _canvas = UI.Make("POGConfigCanvas", null);
        DontDestroyOnLoad(_canvas);
        var canvas = _canvas.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 500;
        _scaler = _canvas.AddComponent<CanvasScaler>();
        _scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        _scaler.referenceResolution = Theme.ReferenceResolution;
        _scaler.matchWidthOrHeight = 0.5f;
        _canvas.AddComponent<GraphicRaycaster>();

        _modsButton = UI.AddButton(_canvas.transform, ModsLabel.Current, GameFont(), ButtonBg, Gold, 150f, 40f);
        _modsButton.anchorMin = _modsButton.anchorMax = _modsButton.pivot = new Vector2(1f, 0f);
        _modsButton.anchoredPosition = new Vector2(-24f, 24f);
        _modsText = _modsButton.GetComponentInChildren<TextMeshProUGUI>();
        _modsText.fontSize = Theme.Defaults["font-size-label"];
    }

    private static TMP_FontAsset GameFont()
    {
        var fonts = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
        return fonts.Length > 0 ? fonts[0] : null;
    }

    /// <summary>
    /// (Re)builds the panel at the current scale from the registry: one section per mod, then the
    /// game's own key bindings.
    /// </summary>
    private void BuildPanel()
    {
        _scaleChanged = false;
        _builtVersion = POGConfig.RegistryVersion;
        _scaler.referenceResolution = Theme.ReferenceResolution;
        EndInteractions();
        _entries.Clear();
        Clicks.Clear();
        if (_panel != null) Destroy(_panel);

        var font = GameFont();
        var size = Theme.ReferenceResolution;
        _panel = UI.Make("Panel", _canvas.transform);
        var panelRt = UI.Rt(_panel);
        panelRt.sizeDelta = new Vector2(Mathf.Min(760f, size.x - 40f), size.y - 80f);
        UI.AddImage(_panel, new Color(0.07f, 0.07f, 0.08f, 0.97f));

        var title = UI.Make("Title", _panel.transform);
        UI.PlaceFromTop(UI.Rt(title), 14f, 32f, 20f, 130f);
        UI.AddText(title, "MOD SETTINGS", font, (int)Theme.Defaults["font-size-title"], Gold).fontStyle = FontStyles.Bold;
        var close = UI.AddButton(_panel.transform, "CLOSE", font, ButtonBg, Gold, 100f, 28f);
        close.anchorMin = close.anchorMax = close.pivot = Vector2.one;
        close.anchoredPosition = new Vector2(-16f, -16f);
        Clicks.Register(close, Close);

        var list = UI.Make("List", _panel.transform);
        _viewport = UI.Rt(list);
        UI.Stretch(_viewport, 20f, 20f, 16f, 60f);
        list.AddComponent<RectMask2D>();
        _content = UI.Rt(UI.Make("Content", list.transform));
        UI.PlaceFromTop(_content, 0f, 0f);

        var y = 0f;
        foreach (var mod in POGConfig.GetAllRecords())
            y = BuildSection(mod.Name, mod.Info, mod.Entries, () => mod.Entries.ForEach(e => e.RestoreDefault()), font, y);
        var binds = VanillaBinds.TryRead()?.Select(r => new VanillaBindEntry(r)).ToList();
        if (binds != null)
            y = BuildSection("Game key bindings", null, binds.Cast<ConfigEntry>().ToList(),
                () => { VanillaBinds.RestoreDefaults(); binds.ForEach(e => e.RestoreDefault()); }, font, y);
        _contentHeight = y;
        _scroll = 0f;

        Popup = new ChoicePopup(_panel.transform, font, panelRt.sizeDelta.y - 60f, 0f);
        _panel.SetActive(POGConfig.PanelOpen);
    }

    /// <summary>
    /// The mod's name with a restore button, its version, author and description where given, then
    /// a row per entry; returns the y below the section.
    /// </summary>
    private float BuildSection(string name, ModInfo info, List<ConfigEntry> entries, Action restore, TMP_FontAsset font, float y)
    {
        var head = Row(y, 30f);
        UI.AddText(head, name, font, (int)Theme.Defaults["font-size-label"] + 4, Gold).fontStyle = FontStyles.Bold;
        var button = UI.AddButton(head.transform, "RESTORE", font, ButtonBg, Gold, 110f, 24f);
        Clicks.Register(button, () =>
        {
            try { restore(); }
            catch (Exception ex) { MelonLogger.Warning($"[POGConfig] Restore '{name}': {ex.Message}"); }
        });
        y += 30f;

        var about = string.Join("   ·   ", new[] { info?.Version != null ? "v" + info.Version : null, info?.Author != null ? "by " + info.Author : null }.Where(s => s != null));
        if (about.Length > 0)
        {
            UI.AddText(Row(y, 20f), about, font, (int)Theme.Defaults["font-size-small"], Grey);
            y += 20f;
        }
        if (!string.IsNullOrEmpty(info?.Description))
        {
            var desc = UI.AddText(Row(y, 20f), info.Description, font, (int)Theme.Defaults["font-size-small"], Grey, TextAlignmentOptions.TopLeft);
            var h = desc.GetPreferredValues(info.Description, UI.Rt(desc.gameObject).rect.width, 0f).y;
            UI.PlaceFromTop(UI.Rt(desc.gameObject), y, h, 4f, 4f);
            y += h + 4f;
        }

        var gap = Theme.Defaults["row-gap"];
        foreach (var e in entries)
        {
            try
            {
                var row = Row(y, e.Height);
                e.BuildRowInto(row, font);
                // A row may need more room than its Height once built, e.g. a wrapped description.
                var h = e.MeasureHeight(UI.Rt(row).rect.width, e.Height);
                UI.PlaceFromTop(UI.Rt(row), y, h, 4f, 4f);
                y += h + gap;
                _entries.Add(e);
            }
            catch (Exception ex) { MelonLogger.Warning($"[POGConfig] Row '{e.Label}' of '{name}': {ex.Message}"); }
        }
        return y + 14f;
    }

    private GameObject Row(float y, float height)
    {
        var row = UI.Make("Row", _content.transform);
        UI.PlaceFromTop(UI.Rt(row), y, height, 4f, 4f);
        return row;
    }
}
