using System;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;

namespace ValneTra.Config;

/// <summary>
/// Global scale setting for the POGConfig settings overlay (MOD SETTINGS button + panel).
///
/// Registered as a MelonPreferences value 'POG_Config.UIScale', player-editable
/// (value = a scale multiplier, 1.35 = default size, 1.0 = the original size). Clamped to 0.75-2.0.
///
/// The scale is embedded in ReferenceResolution (= BaseReference divided by this scale),
/// so a larger scale widens the UI as well as heightens it.
/// </summary>
public static class Theme
{
    /// <summary>Fallback if the preference can't be loaded (1 = original size).</summary>
    public const float DefaultScale = 1.35f;
    /// <summary>
    /// Smaller reference means bigger UI: 1.35 gives about 1422x800, 2.0 gives 960x540, 0.75 gives
    /// 2560x1440.
    /// </summary>
    public const float MinScale = 0.75f;
    public const float MaxScale = 2f;

    /// <summary>The reference resolution before dividing by Scale.</summary>
    internal static readonly Vector2 BaseReference = new(1920f, 1080f);

    /// <summary>Active scale multiplier, clamped to [MinScale, MaxScale].</summary>
    public static float Scale { get; private set; } = DefaultScale;

    public static readonly IReadOnlyDictionary<string, float> Defaults =
        new Dictionary<string, float>()
        {
            { "font-size-title", 22f },
            { "font-size-header", 13f },
            { "font-size-label", 14f },
            { "font-size-value", 13f },
            { "font-size-small", 12f },
            { "row-height", 40f },
            { "header-height", 28f },
            { "header-text-bottom", 6f },
            { "header-line-offset", 1f },
            { "row-gap", 2f },
        };

    /// <summary>Fired when the scale changes (e.g. the preference entry changes). Subscribers rebuild their UI.</summary>
    public static event Action? ScaleChanged;

    /// <summary>The current reference resolution = BaseReference divided by Scale.</summary>
    internal static Vector2 ReferenceResolution => BaseReference / Scale;

    /// <summary>Register + load the UIScale preference.</summary>
    internal static void Load()
    {
        try
        {
            var category = MelonPreferences.CreateCategory("POG_Config", "POG Config");
            var entry = category.GetEntry<float>("UIScale")
                      ?? category.CreateEntry("UIScale", DefaultScale,
                            "UI scale", $"Size of the MOD SETTINGS panel and its text: 1 = original size, {DefaultScale} = default, {MinScale}–{MaxScale}.");
            _scalePref = entry;
            Apply(_scalePref.Value);
            // Runtime edits go through the same clamp; the stored preference itself keeps whatever
            // the player typed.
            _scalePref.OnEntryValueChanged.Subscribe((_, v) => Apply(v));
        }
        catch (Exception ex)
        {
            // On failure Scale keeps its current value and ScaleChanged is not raised.
            MelonLogger.Warning($"[POGConfig] UI scale setting unavailable, using {DefaultScale}: {ex.Message}");
        }
    }

    /// <summary>Store + fire the event (only if it actually changed).</summary>
    private static void Apply(float value)
    {
        // Mathf.Clamp returns NaN unchanged because every comparison with NaN is false, so NaN
        // must be replaced first or it would reach ReferenceResolution.
        var clamped = float.IsNaN(value) ? DefaultScale : Mathf.Clamp(value, MinScale, MaxScale);
        // Equal values fire nothing, so the first Apply at the default scale raises no event.
        if (Math.Abs(clamped - Scale) < 0.0001f) return;
        Scale = clamped;
        ScaleChanged?.Invoke();
    }

    /// <summary>Active preference entry.</summary>
    private static MelonPreferences_Entry<float>? _scalePref;
}
