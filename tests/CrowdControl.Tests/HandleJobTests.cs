using System.Globalization;
using System.Text.RegularExpressions;
using Xunit;
using static CrowdControl.Tests.ProgramTests;

namespace CrowdControl.Tests;

// Issue 16: the handles in the viewport, worked with the mouse as a user would. The badge sits at the
// default anchor (785,572), the Spacing X grip at (865,618) and the Scale grip at (865,525).
public class HandleJobTests
{
    static readonly string[] Member = { "SelNone", "What", "SelId {member}" };

    // Handles appear for a selected member, and go when something else is selected.
    [Fact]
    public void HandlesAppearForASelectedMember()
    {
        var output = Run(Plan, [.. Populate, .. Member, "Redraw", "SelNone", "SelName Circle", "Redraw"]);
        Assert.Matches(@"Badge: .*, 77 lines, 6 points", Before(output, "SelNone"));
        Assert.DoesNotContain("Badge:", After(output, "Redraw"));
    }

    // Dragging a track grip changes its value and rebuilds the crowd (panel closed).
    [Fact]
    public void DraggingATrackGripRebuildsTheCrowd()
    {
        var output = Run(Plan, [.. Populate, "CrowdControl", .. Member, "Mouse down 865 618", "Mouse move 900 638", "Mouse up 900 638", "What"]);
        Assert.Matches(@"Crowd Control: Updated \d+ × 'Cube'\.", output);
        Assert.True(Members(output).Count < Members(Before(output, "Mouse down")).Count);
    }

    // Dragging a grip on an unlinked crowd keeps the crowd as it is but saves the value with it (panel closed).
    [Fact]
    public void DraggingAGripOnAnUnlinkedCrowdSavesItsValue()
    {
        var saved = Path.Combine(AppData.Folder, Guid.NewGuid() + ".3dm");
        Run(Plan, [.. Populate, "Click Unlink", "CrowdControl", .. Member, "Mouse down 865 618", "Mouse move 900 638", "Mouse up 900 638", "Save " + saved]);
        var spacing = Regex.Match(File.ReadAllText(saved), @"""SpacingX"":""([^""]+)""").Groups[1].Value;
        Assert.True(double.Parse(spacing, CultureInfo.InvariantCulture) > 0);
    }

    // Hovering a grip shows its value.
    [Fact]
    public void HoveringAGripShowsItsValue()
    {
        var output = Run(Plan, [.. Populate, .. Member, "Mouse move 865 618", "Redraw"]);
        Assert.Contains("dot \"Spacing X: 0\"", After(output, "Redraw"));
    }

    // The grip's menu sets its step, kept in the settings.
    [Fact]
    public void TheGripMenuSetsItsStep()
    {
        Run(Plan, [.. Populate, .. Member, "Mouse click 865 618 right", "Menu 5"]);
        Assert.Equal(5, (double)Settings()["WidgetStepSpacingX"]);
    }

    // Double-clicking a grip asks for its value: Scale 1.5 makes every cube 1.5 high.
    [Fact]
    public void DoubleClickingAGripEntersAValue()
    {
        var output = Run(Plan, [.. Populate, .. Member, "Mouse doubleclick 865 525", "1.5", "OK", "What"]);
        Assert.Equal("1.5", Assert.Single(Regex.Matches(After(output, "What"), @",([^,]+) CrowdControl_Crowd=").Select(m => m.Groups[1].Value).Distinct()));
    }

    // Dragging the badge saves its anchor, as a fraction of the viewport, with the crowd (panel closed).
    [Fact]
    public void DraggingTheBadgeSavesItsAnchor()
    {
        var saved = Path.Combine(AppData.Folder, Guid.NewGuid() + ".3dm");
        Run(Plan, [.. Populate, "CrowdControl", .. Member, "Mouse down 785 572", "Mouse up 500 300", "Save " + saved]);
        var anchor = Regex.Match(File.ReadAllText(saved), @"""ControlAnchor"":""([^,]+),([^,]+),").Groups;
        Assert.Equal(0.5, double.Parse(anchor[1].Value, CultureInfo.InvariantCulture), 2);
        Assert.Equal(0.43, double.Parse(anchor[2].Value, CultureInfo.InvariantCulture), 2);
    }

    // Double-clicking the badge folds the handles away and leaves the badge; again unfolds them (the fold
    // would otherwise carry into the next run in this process).
    [Fact]
    public void DoubleClickingTheBadgeFoldsIt()
    {
        var output = Run(Plan, [.. Populate, .. Member, "Mouse doubleclick 785 572", "Redraw", "Mouse doubleclick 785 572", "Redraw"]);
        var folded = Before(output, "Mouse doubleclick");
        Assert.Matches(@"(?m)^Badge: bitmap \S+ at \S+$", folded);
        Assert.DoesNotContain("Handle:", folded);
        Assert.Contains("77 lines, 6 points", After(output, "Redraw"));
    }

    // The badge menu (panel closed): Size to fit rebuilds the crowd, and the panel it opens shows it.
    [Fact]
    public void TheBadgeMenuChangesTheCrowdAndOpensThePanel()
    {
        var output = Run(Plan, [.. Populate, "CrowdControl", .. Member, "Mouse click 785 572 right", "Menu Size to fit",
            "Mouse click 785 572 right", "Menu Open Crowd Control panel…", "Panel"]);
        Assert.Matches(@"Crowd Control: Updated \d+ × 'Cube'\.", output);
        Assert.Contains("[x] Size to fit", After(output, "Panel"));
    }
}
