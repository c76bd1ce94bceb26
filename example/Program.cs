// The host's part: starts the stand-in game, loads the mod as MelonLoader would, registers a
// sample mod the way another mod would, then plays one frame per line of standard input.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.Injection;
using MelonLoader;
using StandIn;
using UnityEngine;
using ValneTra.Config;

// --overlay: the game refuses the injected menu state, so the panel opens as the overlay.
if (args.Contains("--overlay")) ClassInjector.Refused.Add(typeof(PogConfigState));
// The game is started before the mod's OnInitializeMelon runs, and the sample section is
// registered only after both, as another mod loading later would.
Host.StartGame();
var melon = new PogConfigMelon();
melon.OnInitializeMelon();

// These are the sample mod's own settings. Each entry below reads one of them through its getter
// and writes it through a setter that also prints the new value, so every change shows up in the
// output.
bool hints = true;
float speed = 1f;
string weapon = "sword";
KeyCode dash = KeyCode.LeftShift;
var emotes = new KeyCode[] { KeyCode.Alpha1, KeyCode.None, KeyCode.None };
// The strings after each description are tags, and they use the same four names that the Weapon
// row's Filters call lists.
var weapons = new List<Option>
{
    new("sword", "Sword", "Balanced reach and speed", "melee"), new("axe", "Axe", "Slow, hits hard", "melee"),
    new("spear", "Spear", "Long reach", "melee"), new("dagger", "Dagger", "Fast, short reach", "melee"),
    new("hammer", "Hammer", "Knocks back", "melee", "heavy"), new("bow", "Bow", "Arrows, slow draw", "ranged"),
    new("crossbow", "Crossbow", "Bolts, slow reload", "ranged", "heavy"), new("sling", "Sling", "Stones", "ranged"),
    new("wand", "Wand", "Sparks", "magic", "ranged"), new("staff", "Staff", "Fireballs", "magic", "heavy"),
    new("tome", "Tome", "Summons", "magic"), new("fists", "Fists", "No weapon", "melee"),
};
POGConfig.Register("Sample Mod", new List<ConfigEntry>
{
    new HeaderEntry("General"),
    new ToggleEntry("Show hints", () => hints, v => { hints = v; Console.WriteLine($"[Sample] hints = {v}"); }, "Hints"),
    new SliderEntry("Speed", () => speed, v => { speed = v; Console.WriteLine($"[Sample] speed = {v}"); }, 0.5f, 3f, "Speed"),
    new ChoiceRow("Weapon", () => weapon, v => { weapon = v; Console.WriteLine($"[Sample] weapon = {v}"); }, weapons)
        .Saved("Weapon").Filters("melee", "ranged", "magic", "heavy").Description("What you start with."),
    new KeyEntry("Dash", () => dash, v => { dash = v; Console.WriteLine($"[Sample] dash = {v}"); }, "Dash"),
    new KeyEntry("Emotes", i => emotes[i], (i, v) => { emotes[i] = v; Console.WriteLine($"[Sample] emote {i} = {v}"); }, "Emote", 3) { AllowMouseButtons = false },
    new ButtonEntry("Reset stats", "RESET", () => Console.WriteLine("[Sample] reset pressed")),
}, new ModInfo("1.0.0", "A mod that shows one setting of each kind.", "Sample Author"));
POGConfig.PanelOpened += () => Console.WriteLine("[Sample] panel opened");
POGConfig.PanelClosed += () => Console.WriteLine("[Sample] panel closed");

string line;
// Each line of standard input is one frame for Host.Run, and whatever it returns is printed. At
// end of input ReadLine gives null, the loop stops, and the mod gets OnApplicationQuit.
while ((line = Console.ReadLine()) != null)
    foreach (var output in Host.Run(line)) Console.WriteLine(output);
melon.OnApplicationQuit();
