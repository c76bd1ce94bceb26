using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using StandIn;
using Xunit;

// The mod keeps its registry in statics, as it would in one game process: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValneTra.Config.Tests;

/// <summary>
/// The stand-in game with the mod loaded as MelonLoader loads it, played line by line through the
/// same frame driver as example/.
/// </summary>
internal static class Game
{
    // Every test registers under this name, so each registration replaces the last one's section.
    internal const string Mod = "Test Mod";
    internal const string Cfg = "UserData/MelonPreferences.cfg";

    internal static PogConfigMelon Start(bool keepSaved = false)
    {
        if (!keepSaved && Directory.Exists("UserData")) Directory.Delete("UserData", true);
        Host.ReverseUpdates = false;
        // What a fresh process would start with, where a test ended with the panel open.
        POGConfig.SetPanelOpen(false);
        Host.StartGame();
        var melon = new PogConfigMelon();
        melon.OnInitializeMelon();
        // An empty section in place of the last test's.
        Register();
        return melon;
    }

    internal static List<string> Run(params string[] lines) => lines.SelectMany(Host.Run).ToList();

    internal static void Register(params ConfigEntry[] entries) => POGConfig.Register(Mod, entries.ToList());

    // When the runner updates before the game's menu, the button shows a frame after the pause menu.
    internal static void OpenPanel() => Run("Escape", "", "click:MODS");

    /// <summary>What the screen shows now, front-most last: text and screen rect.</summary>
    internal static List<(string Text, float X, float Y, float W, float H)> Screen() => Host.Dump().Select(l =>
    {
        var at = l.LastIndexOf(" @ ");
        var n = l[(at + 3)..].Split(',', ' ', 'x').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
        return (l[..at], n[0], n[1], n[2], n[3]);
    }).ToList();

    internal static bool Shows(string text) => Screen().Any(s => s.Text == text);

    internal static void ClickAt(float x, float y) => Run(string.Create(CultureInfo.InvariantCulture, $"click:{x},{y}"));

    internal static void ClickAt((string Text, float X, float Y, float W, float H) s) => ClickAt(s.X + s.W / 2, s.Y + s.H / 2);

    /// <summary>Clicks the front-most text that reads so.</summary>
    internal static void Click(string text) => ClickAt(Screen().Last(s => s.Text == text));

    /// <summary>The texts on the row of a label, left to right, the label first.</summary>
    internal static List<(string Text, float X, float Y, float W, float H)> RowOf(string label)
    {
        var screen = Screen();
        var l = screen.Last(s => s.Text == label);
        return screen.Where(s => s.Y + s.H / 2 > l.Y && s.Y + s.H / 2 < l.Y + l.H).OrderBy(s => s.X).ToList();
    }

    /// <summary>The key boxes of a key row, without their clear buttons.</summary>
    internal static List<(string Text, float X, float Y, float W, float H)> Boxes(string label)
        => RowOf(label).Skip(1).Where(s => s.Text != "x").ToList();

    internal static void ClickBox(string label, int index) => ClickAt(Boxes(label)[index]);
}
