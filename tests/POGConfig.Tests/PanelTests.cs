using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Il2CppInterop.Runtime.Injection;
using StandIn;
using UnityEngine;
using Xunit;
using static ValneTra.Config.Tests.Game;

namespace ValneTra.Config.Tests;

public class PanelTests
{
    [Fact]
    public void StartsAndOpensFromThePauseMenuWithTheModsSection()
    {
        // Output is captured only around Start, and it is restored in finally even if Start
        // throws.
        var log = new StringWriter();
        var console = Console.Out;
        Console.SetOut(log);
        try { Start(); }
        finally { Console.SetOut(console); }
        Assert.Contains("POG Config 1.1.1 loaded.", log.ToString());
        POGConfig.Register(Mod, new List<ConfigEntry> { new HeaderEntry("General") }, new ModInfo("2.0", "Does tests.", "Tester"));
        var opened = 0;
        POGConfig.PanelOpened += () => opened++;

        Run("Escape");
        Assert.True(Shows("PAUSED") && Shows("MODS"));
        Click("MODS");

        Assert.True(POGConfig.PanelOpen);
        Assert.Equal(1, opened);
        Assert.False(Shows("MODS"));
        foreach (var text in new[] { "MOD SETTINGS", Mod, "v2.0   ·   by Tester", "Does tests.", "General", "Game key bindings" })
            Assert.True(Shows(text), text);
    }

    [Fact]
    public void ToggleClickIsSavedHalfASecondLaterAndShownAfterARestart()
    {
        var on = false;
        Start();
        Register(new ToggleEntry("Flag", () => on, v => on = v, "Flag"));
        OpenPanel();

        Click("[off]");
        Assert.True(on);
        Assert.True(Shows("[on]"));
        // The value changes at the click, but the file is written only after the waiting frames.
        Assert.False(File.Exists(Cfg));
        Run("wait:30");
        Assert.Contains("Flag = true", File.ReadAllText(Cfg));

        on = false;
        // keepSaved restarts with that file, so the new registration gets true from it even though
        // the local was reset to false.
        Start(keepSaved: true);
        Register(new ToggleEntry("Flag", () => on, v => on = v, "Flag"));
        OpenPanel();
        Assert.True(on);
        Assert.True(Shows("[on]"));
    }

    /// <summary>
    /// Builds options w1 to w12; every third one (3, 6, 9, 12) is tagged heavy and the rest light.
    /// </summary>
    static ChoiceRow Weapons(Func<string> get, Action<string> set) => new ChoiceRow("Weapon", get, set,
        Enumerable.Range(1, 12).Select(i => new Option("w" + i, "Weapon " + i, null, i % 3 == 0 ? "heavy" : "light")))
        .Filters("heavy", "light");

    [Fact]
    public void ChoiceRowPopupFiltersNarrowsAndPicks()
    {
        var pick = "w1";
        Start();
        Register(Weapons(() => pick, v => pick = v));
        OpenPanel();

        Click("Weapon 1");
        Assert.True(Shows("12 items   ·   Up/Down, Enter to pick, Esc to close"));
        // A search for 1 leaves Weapon 1, 10, 11 and 12; adding the heavy filter then leaves only
        // 12, because 10 is light.
        Run("type:1");
        Assert.True(Shows("Weapon 12") && !Shows("Weapon 2"));
        Click("heavy");
        Assert.True(Shows("Weapon 12") && !Shows("Weapon 10"));
        // Backspace clears the search, leaving heavy 3, 6, 9 and 12; Down moves from 3 to 6, and
        // Return picks it.
        Run("Backspace", "DownArrow", "Return");
        Assert.Equal("w6", pick);
        Assert.True(Shows("Weapon 6") && !Shows("Weapon 3"));

        Click("Weapon 6");
        Click("Weapon 9");
        Assert.Equal("w9", pick);
        Assert.True(Shows("Weapon 9") && !Shows("Weapon 6"));
    }

    [Fact]
    public void EndShowsTheLastOptionOfALongListWithoutSearch()
    {
        var pick = "Option 1";
        Start();
        Register(new ChoiceRow("Long", () => pick, v => pick = v,
            Enumerable.Range(1, 40).Select(i => "Option " + i).ToArray()).Searchable(false));
        OpenPanel();

        Click("Option 1");
        // With Searchable(false) there is no search box, and End must still bring the fortieth
        // option into view and select it.
        Run("End");
        Assert.True(Shows("Option 40"));
        Run("Return");
        Assert.Equal("Option 40", pick);
    }

    [Theory]
    [InlineData(false, false)]
    [InlineData(true, false)]
    [InlineData(false, true)]
    [InlineData(true, true)]
    public void EscapeClosesThePopupThenThePanelAndThePauseMenuStays(bool runnerFirst, bool overlay)
    {
        // Refusing the state type makes the panel open as an overlay, so the pause menu stays
        // visible under it.
        if (overlay) ClassInjector.Refused.Add(typeof(PogConfigState));
        try
        {
            ConfigBehaviour.StateTypeRegistered = false;
            Start();
            Assert.Equal(!overlay, ConfigBehaviour.StateTypeRegistered);
            Register(Weapons(() => "w1", _ => { }));
            var closed = 0;
            POGConfig.PanelClosed += () => closed++;
            OpenPanel();
            Assert.Equal(overlay, Shows("PAUSED"));
            // Whichever update order is used, each Escape must close exactly one layer: the popup,
            // then the panel, then the pause menu.
            Host.ReverseUpdates = runnerFirst;

            Click("Weapon 1");
            Run("Escape");
            Assert.False(Shows("Weapon 2"));
            Assert.True(POGConfig.PanelOpen);

            Run("Escape");
            Assert.False(POGConfig.PanelOpen);
            Assert.Equal(1, closed);
            Assert.True(Shows("PAUSED") && Shows("MODS"));
            Run("", "Escape");
            Assert.False(Shows("PAUSED"));

            // The close button works the same way.
            OpenPanel();
            Click("CLOSE");
            Assert.False(POGConfig.PanelOpen);
            Assert.True(Shows("PAUSED") && Shows("MODS"));
        }
        finally { ClassInjector.Refused.Clear(); }
    }

    [Fact]
    public void KeyEntryTakesTheNextKeyEscapeCancelsAndXClears()
    {
        var key = KeyCode.G;
        Start();
        Register(new KeyEntry("Dash", () => key, v => key = v));
        OpenPanel();

        // Clicking the box starts listening, shown as …, and the next key pressed becomes the
        // binding.
        Click("G");
        Assert.True(Shows("…"));
        Run("H");
        Assert.Equal(KeyCode.H, key);
        Click("H");
        // The box repaints on the frame after the cancel.
        Run("Escape", "");
        Assert.True(POGConfig.PanelOpen);
        Assert.True(Shows("H"));
        Assert.Equal(KeyCode.H, key);

        ClickAt(RowOf("Dash").First(s => s.Text == "x"));
        Assert.Equal(KeyCode.None, key);
        Assert.Equal("—", Boxes("Dash").Single().Text);
    }

    [Fact]
    public void ButtonRunsItsCallbackAndRestoreBringsBackTheDefaults()
    {
        var runs = 0;
        var on = true;
        var key = KeyCode.G;
        Start();
        Register(new ToggleEntry("Flag", () => on, v => on = v),
            new KeyEntry("Dash", () => key, v => key = v),
            new ButtonEntry("Stats", "RESET", () => runs++));
        OpenPanel();

        Click("RESET");
        Assert.Equal(1, runs);
        Click("[on]");
        Click("G");
        Run("J");
        Assert.False(on);

        // RESTORE brings back the values the entries held when registered: true and G.
        ClickAt(Screen().First(s => s.Text == "RESTORE"));
        Assert.True(on);
        Assert.Equal(KeyCode.G, key);
        Assert.True(Shows("[on]") && Shows("G"));
    }

    [Theory]
    [InlineData("Russian", "МОДЫ")]
    [InlineData("Klingon", "MODS")]
    public void TheModsButtonFollowsTheGamesLanguage(string language, string label)
    {
        Start();
        // Going through Swedish first makes the label follow a change of language; an unknown
        // language falls back to MODS.
        Run("Escape", "lang:Swedish", "lang:" + language);
        Assert.True(Shows(label));
        Click(label);
        Assert.True(POGConfig.PanelOpen);
    }

    [Fact]
    public void UIScaleFromTheFileRebuildsTheOpenPanel()
    {
        Start();
        Register(new HeaderEntry("General"));
        OpenPanel();
        // Measures the title height at scale 1, then again after UIScale = 2 is written and
        // reloaded, which rebuilds the open panel.
        Assert.Equal(43, Screen().Single(s => s.Text == "MOD SETTINGS").H);

        Directory.CreateDirectory("UserData");
        File.WriteAllText(Cfg, "[POG_Config]\nUIScale = 2\n");
        Run("reload");

        Assert.Equal(2f, Theme.Scale);
        Assert.Equal(64, Screen().Single(s => s.Text == "MOD SETTINGS").H);
        Assert.True(Shows("General"));
        Click("CLOSE");
        Assert.False(POGConfig.PanelOpen);
    }

    [Fact]
    public void RegisteringTheSameNameAgainReplacesItsSection()
    {
        Start();
        Register(new HeaderEntry("Old row"));
        OpenPanel();
        Assert.True(Shows("Old row"));

        Register(new HeaderEntry("New row"));
        Run("");
        Assert.True(Shows("New row"));
        Assert.False(Shows("Old row"));
        Assert.Single(Screen(), s => s.Text == Mod);
    }

    [Fact]
    public void TheWheelScrollsTheListAndOnlyItsVisiblePartTakesClicks()
    {
        var keys = new KeyCode[30];
        Start();
        Register(Enumerable.Range(0, 30).Select(i => (ConfigEntry)new KeyEntry("Key " + i, () => keys[i], v => keys[i] = v)).ToArray());
        OpenPanel();

        // The first row the list's mask hides wholly: a click on its box starts nothing.
        var hidden = Enumerable.Range(0, 30).First(i => !Shows("Key " + i));
        var pitch = Screen().Single(s => s.Text == "Key 0").Y - Screen().Single(s => s.Text == "Key 1").Y;
        var box = Boxes("Key 0")[0];
        // pitch is Key 0's Y minus Key 1's, so subtracting hidden pitches from the middle of Key
        // 0's box aims at the masked row's box; with hidden = 14, the click lands 14 rows on.
        ClickAt(box.X + 10, box.Y + box.H / 2 - hidden * pitch);
        Run("F");
        Assert.DoesNotContain(KeyCode.F, keys);

        // A wheel move of -30 at 960,500 scrolls far enough to bring Key 29 into view and Key 0
        // out of it.
        Run("move:960,500", "wheel:-30");
        Assert.False(Shows("Key 0"));
        Assert.True(Shows("Key 29"));
    }
}
