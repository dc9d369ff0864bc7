/*
 * Runs the plugin's command through the headless host, then drives a NumberBox with simulated keys
 * to check when it commits, restores and clamps.
 */
using CrowdControl.UI;
using Eto.Forms;
using Rhino.UI.Headless;
using Xunit;

namespace CrowdControl.Tests;

[Collection("AppData")]
public class UiTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so the headless platform is started before every
    /// test.
    /// </summary>
    public UiTests() => HeadlessPlatform.Start();

    [Fact]
    public void PanelOpensAndListsTheSeededLibrary()
    {
        var output = new StringWriter();
        Rhino.Host.Run(new StringReader("CrowdControl\nPanel\n"), output, null);

        Assert.Contains("Crowd Control panel opened.", output.ToString());
        foreach (var shown in new[] { "Curves  (4)", "Circle", "Hexagon", "Square", "Triangle", "Solids  (6)" })
            Assert.Contains(shown, output.ToString());
    }

    [Fact]
    public void NumberBoxCommitsOnEnterRestoresOnEscapeAndKeepsItsRange()
    {
        var box = new NumberBox { MinValue = 0, MaxValue = 10, Value = 2 };
        int commits = 0;
        box.ValueCommitted += (_, _) => commits++;

        box.Text = "7";
        // Enter commits 7 and the count becomes 1; Escape then drops the typed 4 and shows 7 again
        // without a commit.
        HeadlessPlatform.Key(box, Keys.Enter);
        box.Text = "4";
        HeadlessPlatform.Key(box, Keys.Escape);
        Assert.Equal((7.0, "7", 1), (box.Value, box.Text, commits));

        box.Text = "25";
        // 25 is clamped to MaxValue 10, and that commit makes the count 2.
        HeadlessPlatform.Key(box, Keys.Enter);
        Assert.Equal((10.0, "10", 2), (box.Value, box.Text, commits));
    }
}
