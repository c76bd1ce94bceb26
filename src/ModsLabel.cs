using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using MelonLoader;
using UnityEngine;

namespace ValneTra.Config;

/// <summary>
/// "MODS" in the current game language.
///
/// The language is the one I2 Localization reports (<c>LocalizationManager.CurrentLanguage</c>),
/// and the word is looked up in a fixed table. Changes are followed through
/// <c>LocalizationManager.OnLocalizeEvent</c> when that can be attached; where it cannot, the
/// language is checked again every <see cref="PollSeconds"/> seconds.
/// </summary>
internal static class ModsLabel
{
    /// <summary>
    /// The word, per language. A language that is not listed falls back to English.
    /// </summary>
    private static readonly Dictionary<string, string> ByLanguage = new()
    {
        ["English"] = "MODS", ["French"] = "MODS", ["Italian"] = "MOD", ["German"] = "MODS",
        ["Spanish"] = "MODS", ["Japanese"] = "MOD", ["Simplified Chinese"] = "模组",
        ["Ukrainian"] = "МОДИ", ["Russian"] = "МОДЫ", ["Swedish"] = "MODDAR", ["Goblin"] = "GOBBO HACKS",
    };

    /// <summary>
    /// Used when the language is null, cannot be read, or is not in the table.
    /// </summary>
    private const string English = "MODS";
    private static string _text = English;
    /// <summary>Fallback check interval, in seconds, used only when the language-changed event
    /// could not be attached.</summary>
    private const float PollSeconds = 0.5f;
    /// <summary>
    /// The last language seen. If the first read yields null, it matches and the label stays
    /// English.
    /// </summary>
    private static string _language;
    private static float _nextPoll;
    private static bool _read;
    /// <summary>
    /// Kept in a field so the delegate stays referenced. Non-null also means "subscribed", which
    /// turns polling off.
    /// </summary>
    private static Il2CppI2.Loc.LocalizationManager.OnLocalizeCallback _callback;
    /// <summary>
    /// Set after one failure so attaching is never retried.
    /// </summary>
    private static bool _subscribeFailed;
    /// <summary>Raised, on the game's thread, when the word on the button has actually changed.</summary>
    public static Action Changed;

    /// <summary>
    /// The word for the language that is active right now. Before the first read this is
    /// <see cref="English"/>.
    /// </summary>
    public static string Current
    {
        get
        {
            // first read, or no event attached and the poll interval has passed
            if (!_read || (_callback == null && UnityEngine.Time.unscaledTime >= _nextPoll))
            {
                // The next poll time is set before Reread, so a slow or failing read does not
                // cause a re-check on every access.
                _nextPoll = UnityEngine.Time.unscaledTime + PollSeconds;
                Reread();
            }
            return _text;
        }
    }

    /// <summary>
    /// Attach to the game's language-changed event, once. If that fails, the label falls back to
    /// polling.
    /// </summary>
    public static void EnsureSubscribed()
    {
        if (_callback != null || _subscribeFailed) return;
        try
        {
            _callback = (Il2CppI2.Loc.LocalizationManager.OnLocalizeCallback)new Action(OnLocalized);
            Il2CppI2.Loc.LocalizationManager.OnLocalizeEvent += _callback;
            // Attached in time: what the game put there earlier is from before this moment.
            Reread();
        }
        catch (Exception ex)
        {
            // A null callback makes Current fall back to polling.
            _callback = null;
            _subscribeFailed = true;
            MelonLogger.Warning($"[POGConfig] Could not follow language changes through I2 ({ex.Message}); checking every {PollSeconds}s instead.");
        }
    }

    private static void OnLocalized()
    {
        // Errors are logged here so they do not reach the game's localize event.
        try { if (Reread()) Changed?.Invoke(); }
        catch (Exception ex) { MelonLogger.Warning("[POGConfig] MODS label update: " + ex.Message); }
    }

    private static bool Reread()
    {
        // Set first, so Current stops forcing reads even when the language lookup throws.
        _read = true;
        string language = null;
        try { language = Il2CppI2.Loc.LocalizationManager.CurrentLanguage; } catch { }
        // Already done with this language: don't look it up again.
        if (language == _language) return false;
        _language = language;
        var text = language != null && ByLanguage.TryGetValue(language, out var word) ? word : English;
        MelonLogger.Msg("[POGConfig] MODS button label for '" + (language ?? "?") + "': " + text);
        // Two languages with the same word, such as English and French, raise no Changed.
        if (text == _text) return false;
        _text = text;
        return true;
    }
}
