using Xunit;
using static CrowdControl.Tests.ProgramTests;

namespace CrowdControl.Tests;

// Issue 12: what the panel's drawn controls paint, and the window the badge's menu opens, read and
// worked through the program.
public class PanelProgramTests
{
    [Fact]
    public void ThePreviewShowsTheItemWithItsSize()
    {
        var output = Run(Plan, "CrowdControl", "Tree Hexagon", "Panel");
        Assert.Matches(@"image \d+x\d+  ""1 × 0\.87 × 0 mm""", output);
    }

    [Fact]
    public void AnAppearanceChangeIsSavedAndRestoreDefaultsPutsItBack()
    {
        // The badge of the selected member's crowd sits at 768,555, 34 px across, in the stand-in's view.
        var output = Run(Plan, [.. Populate, "What", "SelId {member}", "Mouse click 785 572 right", "Menu Customize appearance",
            "Type Spacing X #00FF00", "Panel", "Click Restore defaults", "Type Logo badge 200"]);
        var settings = File.ReadAllText(Path.Combine(Folder, "StandInHost", "PlugIns", "CrowdControlPlugin.json"));
        Assert.Contains("Spacing X  #FF00FF00", Before(output, "Click Restore defaults"));
        Assert.Contains("\"WidgetColourSpacingX\": \"#FFDC143C\"", settings);
        Assert.Contains("\"WidgetBadge\": 128", settings);
    }
}
