/*
 * Sets up a MelonLoader mod that patches the game's pause toggle, registers its injected types
 * with Il2Cpp, loads the theme and creates a persistent runner object hosting ConfigBehaviour. On
 * quit it flushes prefs.
 */
using MelonLoader;
using UnityEngine;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using Il2CppGame.Menu;
using System;

namespace ValneTra.Config
{
  // While the panel is open the pause toggle closes it instead; the toggle is also
  // swallowed on the frame the panel was closed.
  [HarmonyPatch(typeof(NetworkMenu), "TogglePauseMenu")]
  internal class PatchTogglePauseMenu
  {
    static bool Prefix()
    {
      if (POGConfig.PanelOpen)
      {
        ConfigBehaviour.RequestClose();
        return false;
      }
      if (ConfigBehaviour.LastCloseFrame == Time.frameCount) return false;
      return true;
    }
  }

  // Native menu state that forwards the game's show/cancel callbacks to the panel.
  public class PogConfigState : NetworkMenuState
  {
    /// <summary>
    /// Il2CppInterop needs this IntPtr constructor to wrap native instances of an injected type.
    /// </summary>
    public PogConfigState(IntPtr ptr) : base(ptr) { }

    public override void ShowElements(bool show)
    {
      // Exceptions are logged here so they don't escape into the game's native callback.
      try { ConfigBehaviour.OnStateShowElements(show); }
      catch (Exception e) { MelonLogger.Warning("[POGConfig] state.ShowElements: " + e.Message); }
    }

    public override void OnCancelButton()
    {
      try { ConfigBehaviour.OnGameCancel(); }
      catch (Exception e) { MelonLogger.Warning("[POGConfig] state.OnCancelButton: " + e.Message); }
    }
  }

  public class PogConfigMelon : MelonMod
  {
    public const string VERSION = "1.1.1";

    public override void OnInitializeMelon()
    {
      try { HarmonyInstance.PatchAll(); }
      catch (Exception e) { MelonLogger.Warning("[POGConfig] Harmony patch failed: " + e.Message); }

      // Registration has to come before AddComponent<ConfigBehaviour> below can attach it.
      ClassInjector.RegisterTypeInIl2Cpp<ConfigBehaviour>();
      try
      {
        ClassInjector.RegisterTypeInIl2Cpp<PogConfigState>();
        // This is set only after registration succeeds, so on failure the flag stays unset and the
        // overlay fallback is used.
        ConfigBehaviour.StateTypeRegistered = true;
      }
      catch (Exception e) { MelonLogger.Warning("[POGConfig] Native state type registration failed, using overlay fallback: " + e.Message); }

      Theme.Load();

      var runner = new GameObject("POGConfigRunner");
      // The runner survives scene loads, and HideAndDontSave keeps it out of the hierarchy and out
      // of saved scenes.
      UnityEngine.Object.DontDestroyOnLoad(runner);
      runner.hideFlags = HideFlags.HideAndDontSave;
      runner.AddComponent<ConfigBehaviour>();
      MelonLogger.Msg($"POG Config {VERSION} loaded.");
    }

    public override void OnApplicationQuit()
    {
      Prefs.Flush();
    }
  }
}
