/*
 * Checks the panel's section for the game's own bindings. Each action row shows two keyboard boxes
 * and one mouse box, "—" when empty and "…" while waiting for input. The tests cover the listing,
 * binding and keeping a key across a restart, allowing only one waiting box, cancelling with
 * Escape, clearing with x, and RESTORE.
 */
using Xunit;
using static ValneTra.Config.Tests.Game;

namespace ValneTra.Config.Tests;

public class VanillaBindsTests
{
    [Fact]
    public void TheSectionListsTheAssignableActionsWithAxesAsTwoRows()
    {
        Start();
        Register(new HeaderEntry("General"));
        OpenPanel();
        Assert.True(Shows("Game key bindings"));
        // The movement axis appears as two rows, one per direction.
        Assert.Equal(new[] { "D", "RightArrow", "—" }, Boxes("Move Right").ConvertAll(b => b.Text));
        Assert.Equal(new[] { "A", "LeftArrow", "—" }, Boxes("Move Left").ConvertAll(b => b.Text));
        Assert.Equal(new[] { "—", "—", "Left Mouse Button" }, Boxes("Attack").ConvertAll(b => b.Text));
        Assert.True(Shows("Jump") && Shows("Interact"));
        Assert.False(Shows("Pause"));
    }

    [Fact]
    public void AKeyInAKeyboardBoxIsBoundAndKeptAfterARestart()
    {
        Start();
        OpenPanel();
        ClickBox("Jump", 1);
        Assert.True(ConfigBehaviour.VanillaListening);
        // A mouse button in a keyboard box is ignored, and the box keeps waiting.
        Run("Mouse1");
        Assert.Equal("…", Boxes("Jump")[1].Text);
        Run("F");
        Assert.False(ConfigBehaviour.VanillaListening);
        Assert.Equal("F", Boxes("Jump")[1].Text);

        Start(keepSaved: true);
        OpenPanel();
        // The default Space stays in the first box next to the new key.
        Assert.Equal(new[] { "Space", "F", "—" }, Boxes("Jump").ConvertAll(b => b.Text));
    }

    [Fact]
    public void OnlyOneBoxWaitsAndTheMouseBoxTakesOnlyMouseButtons()
    {
        var key = UnityEngine.KeyCode.G;
        Start();
        Register(new KeyEntry("Dash", () => key, v => key = v) { AllowMouseButtons = false });
        OpenPanel();

        ClickBox("Jump", 1);
        Click("G");
        // H goes to the waiting Jump box, not to the Dash entry that was clicked.
        Run("H");
        Assert.Equal(UnityEngine.KeyCode.G, key);
        Assert.Equal("H", Boxes("Jump")[1].Text);
        Click("G");
        // While Dash's box waits, clicking a game box starts no second capture.
        ClickBox("Jump", 1);
        Assert.False(ConfigBehaviour.VanillaListening);
        Run("Escape");

        ClickBox("Jump", 2);
        // The mouse box ignores a keyboard key and keeps waiting.
        Run("A");
        Assert.Equal("…", Boxes("Jump")[2].Text);
        Run("Mouse1");
        Assert.Equal("Right Mouse Button", Boxes("Jump")[2].Text);
    }

    [Fact]
    public void EscapeCancelsXClearsAndRestoreBringsBackTheDefaults()
    {
        Start();
        OpenPanel();
        ClickBox("Interact", 0);
        // Escape ends the capture without closing the panel and keeps the old key.
        Run("Escape");
        Assert.True(POGConfig.PanelOpen);
        Assert.Equal("E", Boxes("Interact")[0].Text);

        ClickAt(RowOf("Interact").Find(s => s.Text == "x"));
        Assert.Equal("—", Boxes("Interact")[0].Text);
        ClickBox("Move Left", 0);
        Run("K");
        Assert.Equal("K", Boxes("Move Left")[0].Text);

        Click("RESTORE");
        Assert.Equal("E", Boxes("Interact")[0].Text);
        Assert.Equal("A", Boxes("Move Left")[0].Text);
        // RESTORE rewrites the saved maps file as well as the boxes.
        Assert.False(System.IO.File.ReadAllText("UserData/ControllerMaps.txt").Contains(" 107"));

        ClickBox("Jump", 0);
        Click("CLOSE");
        // Closing the panel while a box waits also ends the waiting.
        Assert.False(ConfigBehaviour.VanillaListening);
    }
}
