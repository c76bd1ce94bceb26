using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValneTra.Config;

internal class ModRecord
{
    public string Name;
    public List<ConfigEntry> Entries;
    public ModInfo Info;
}

public static class POGConfig
{
    /// <summary>
    /// Bumped on every successful <see cref="Register"/>, nothing else. The panel rebuilds when it changes.
    /// </summary>
    private static int _registryVersion;
    /// <summary>
    /// The panel compares this with the value it built from to decide whether to rebuild.
    /// </summary>
    internal static int RegistryVersion => _registryVersion;
    private static readonly List<ModRecord> _mods = new();

    /// <summary>Whether the panel is open.</summary>
    public static bool PanelOpen { get; private set; }
    /// <summary>The panel opened. Runs on the game's thread.</summary>
    public static event Action PanelOpened;
    /// <summary>The panel closed. Runs on the game's thread.</summary>
    public static event Action PanelClosed;

    internal static void SetPanelOpen(bool open)
    {
        // Setting the same state again raises no event.
        if (PanelOpen == open) return;
        PanelOpen = open;
        var h = open ? PanelOpened : PanelClosed;
        if (h == null) return;
        // One hook's trouble must not take the panel with it: this sits where the panel opens.
        foreach (Action hook in h.GetInvocationList())
        {
            try { hook(); }
            catch (Exception ex) { MelonLoader.MelonLogger.Warning("[POGConfig] " + (open ? "PanelOpened" : "PanelClosed") + " handler: " + ex.Message); }
        }
    }

    // Registering the same modName twice REPLACES the earlier registration instead of adding a
    // second section. The replaced entries have any key listening ended, so nothing keeps
    // calling them.
    public static void Register(string modName, List<ConfigEntry> entries)
        => Register(modName, entries, null);

    public static void Register(string modName, List<ConfigEntry> entries, ModInfo info)
    {
        // Rejected before anything changes, so the registry version is not bumped.
        if (string.IsNullOrEmpty(modName) || entries == null)
        {
            MelonLoader.MelonLogger.Warning("[POGConfig] Register needs a mod name and an entry list; call ignored.");
            return;
        }

        // Defaults are taken before BindPrefs applies saved values, so RestoreDefault returns to
        // the code values.
        foreach (var e in entries)
        {
            try { e.CaptureDefault(); }
            catch (Exception ex) { MelonLoader.MelonLogger.Warning($"[POGConfig] CaptureDefault '{modName}': {ex.Message}"); }
        }

        // Persist preferences so adjustments survive a restart (MelonPreferences). Guarded separately:
        // the panel still works this session even if prefs can't be registered.
        try
        {
            // "My Mod" becomes category "My_Mod". Names that differ only by a space or underscore
            // share one category.
            var cat = MelonLoader.MelonPreferences.CreateCategory(modName.Replace(" ", "_"));
            foreach (var e in entries)
            {
                try { e.BindPrefs(cat); }
                catch (Exception ex) { MelonLoader.MelonLogger.Warning($"[POGConfig] BindPrefs '{modName}': {ex.Message}"); }
            }
        }
        catch (Exception ex) { MelonLoader.MelonLogger.Warning($"[POGConfig] Prefs skipped for '{modName}': {ex.Message}"); }

        // The caller's list is stored as is, not copied.
        var record = new ModRecord { Name = modName, Entries = entries, Info = info };
        // String == is ordinal, so the match is exact and case-sensitive.
        var existing = _mods.FindIndex(m => m.Name == modName);
        if (existing >= 0)
        {
            foreach (var old in _mods[existing].Entries)
            {
                try { old.EndInteraction(); }
                catch (Exception ex) { MelonLoader.MelonLogger.Warning($"[POGConfig] EndInteraction '{old.Label}': {ex.Message}"); }
            }
            // The record is replaced in place, so the mod keeps its position in the panel.
            _mods[existing] = record;
            MelonLoader.MelonLogger.Msg($"[POGConfig] Re-registered: {modName} ({entries.Count} entries, replaces the earlier registration)");
        }
        else
        {
            _mods.Add(record);
            MelonLoader.MelonLogger.Msg($"[POGConfig] Registered: {modName} ({entries.Count} entries)");
        }
        // The version is bumped for both new and replaced registrations.
        _registryVersion++;
    }

    internal static IReadOnlyList<ModRecord> GetAllRecords() => _mods;
}
