/*
 * Drives the config panel through the static Game helpers to check a slider bound to the _speed
 * field. It covers dragging, saving, restart, typed input and Escape handling next to a key entry.
 * Each test starts a fresh game, registers its entries and opens the panel before it sends
 * scripted input through Run.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using static ValneTra.Config.Tests.Game;

namespace ValneTra.Config.Tests;

public class SliderTests
{
    float _speed = 1f;

    /// <summary>
    /// Each call makes a new entry over the same field with range 0.5 to 3, so it can be registered
    /// again after every Start.
    /// </summary>
    SliderEntry Speed() => new("Speed", () => _speed, v => _speed = v, 0.5f, 3f, "Speed");

    [Fact]
    public void DraggingMovesTheValueAndTheFileIsWrittenOnceAfterAndKept()
    {
        Start();
        Register(Speed());
        OpenPanel();
        var row = RowOf("Speed");
        var value = row.Last();
        var y = value.Y + value.H / 2;

        // The track lies between the label and the value.
        ClickAt(row[0].X + row[0].W + 40, y);
        // The click lands near the left end of the track, so the value falls between the minimum
        // and the starting 1.
        Assert.InRange(_speed, 0.5f, 1f);
        var steps = Enumerable.Range(0, 40).Select(i => $"drag:{(int)(row[0].X + row[0].W + 40 + i * 10)},{(int)y}").ToArray();
        Run(steps);
        // After forty drag steps nothing is saved yet, so writing waits for the drag to end.
        Assert.False(File.Exists(Cfg));
        // x 1900 lies past the track's end, so the value clamps to the maximum 3; the empty step
        // ends the drag.
        Run("drag:1900,500", "");
        Assert.Equal(3f, _speed);
        Assert.True(Shows("3"));
        // The file shows up only after waiting a few frames past the release.
        Run("wait:30");
        Assert.Contains("Speed = 3.0", File.ReadAllText(Cfg));

        // Moving without the button held is no drag.
        Run("move:" + (int)(row[0].X + row[0].W + 40) + "," + (int)y);
        Assert.Equal(3f, _speed);

        _speed = 1f;
        // _speed was reset to 1, so reading 3 again proves the value came from the saved file.
        Start(keepSaved: true);
        Register(Speed());
        OpenPanel();
        Assert.Equal(3f, _speed);
        Assert.True(Shows("3"));
    }

    [Theory]
    [InlineData("2.5", 2.5f)]
    [InlineData("99", 3f)]
    [InlineData("abc", 1f)]
    [InlineData("nan", 1f)]
    public void TypedValueIsSetClampedOrLeft(string typed, float expected)
    {
        Start();
        Register(Speed());
        OpenPanel();

        Click("1");
        // The extra "x" and its Backspace check editing; the field then shows the text followed by
        // the "|" cursor.
        Run("type:" + typed + "x", "Backspace");
        Assert.True(Shows(typed + "|"));
        // Return commits: "99" clamps to 3, while "abc" and "nan" leave the value at 1.
        Run("Return");
        Assert.Equal(expected, _speed);
        Assert.True(Shows(expected.ToString(System.Globalization.CultureInfo.InvariantCulture)));
    }

    [Fact]
    public void WhileTypingEscapeOnlyClosesTheFieldAndNoKeyIsCaptured()
    {
        var key = KeyCode.G;
        Start();
        Register(Speed(), new KeyEntry("Dash", () => key, v => key = v));
        OpenPanel();

        Click("1");
        Run("Escape");
        Assert.False(SliderEntry.AnyInputActive);
        Assert.True(POGConfig.PanelOpen);

        Click("1");
        // While the field is open, clicking the key box and pressing H leave the binding alone and
        // the field stays active.
        Click("G");
        Run("H");
        Assert.Equal(KeyCode.G, key);
        Assert.True(SliderEntry.AnyInputActive);
        Run("Escape", "");
        Assert.True(POGConfig.PanelOpen);
        Assert.True(Shows("1") && Shows("G"));
    }
}
