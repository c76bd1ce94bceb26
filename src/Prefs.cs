using System;
using MelonLoader;
using Preferences = MelonLoader.Preferences;

namespace ValneTra.Config;

internal static class Prefs
{
    /// <summary>
    /// How long after the last change before preferences are saved, in seconds, so a slider drag
    /// doesn't write the file on every step.
    /// </summary>
    private const float SaveDelaySeconds = 0.5f;

    private static bool _dirty;
    /// <summary>
    /// Unscaled time keeps the delay running while game time is paused or slowed.
    /// </summary>
    private static float _lastChange;

    /// <summary>Existing entry, or created with the fallback. Never null, whatever is asked for.</summary>
    internal static MelonPreferences_Entry<T> Entry<T>(MelonPreferences_Category cat, string key, T defaultValue)
        => cat.GetEntry<T>(key) ?? cat.CreateEntry(key, defaultValue);

    internal static void MarkDirty()
    {
        _dirty = true;
        // Each change restarts the delay.
        _lastChange = UnityEngine.Time.unscaledTime;
    }

    /// <summary>
    /// Called every frame: saves once something has changed and no further change has come in
    /// for <see cref="SaveDelaySeconds"/>.
    /// </summary>
    internal static void Tick()
    {
        // A change at 10.0s is saved on the first Tick at or after 10.5s, unless another change
        // comes in first.
        if (_dirty && UnityEngine.Time.unscaledTime - _lastChange >= SaveDelaySeconds)
            Flush();
    }

    /// <summary>Saves now if anything has changed since the last save.</summary>
    internal static void Flush()
    {
        if (!_dirty) return;
        // Cleared before saving, so a failed save is not retried until the next change.
        _dirty = false;
        try { MelonPreferences.Save(); }
        catch (Exception ex) { MelonLogger.Warning("[POGConfig] MelonPreferences.Save: " + ex.Message); }
    }
}
