using System.Text.RegularExpressions;
using Xunit;
using static CrowdControl.Tests.ProgramTests;

namespace CrowdControl.Tests;

// Issue 16: arming, picking, extracting and linking the region, typed into the program as a user would type them.
public class RegionJobTests
{
    // An open curve is refused; a whole object and faces of an object arm.
    [Fact]
    public void AWholeObjectAndFacesOfOneArmAndAnOpenCurveIsRefused()
    {
        var output = Run(Plan, "CrowdControl", "SelName Guide", "Panel",
            "Open " + Sphere, "SelName Sphere", "Panel", "SelNone", "SelName Sphere 0", "Panel");
        Assert.Contains("No region — curve is not closed.", Before(output, "Open " + Sphere));
        Assert.Contains("Region: whole surface ✓ (from selection)", Before(output, "SelNone"));
        Assert.Contains("Region: 1 face of a surface ✓ (from selection)", After(output, "SelNone"));
    }

    // With Auto-detect off a selection arms nothing; ticking it arms the selection.
    [Fact]
    public void AutoDetectOffThenOnArmsTheSelection()
    {
        var output = Run(Plan, "CrowdControl", "Check Auto-detect off", "SelName Rectangle", "Panel", "Check Auto-detect on", "Panel");
        Assert.DoesNotContain("Region: closed planar curve", Before(output, "Check Auto-detect on"));
        Assert.Contains("Region: closed planar curve ✓ (from selection)", After(output, "Check"));
    }

    // Set: an open curve is asked again, a closed one is taken; Escape cancels the next pick.
    [Fact]
    public void SetAsksAgainForAWrongPickAndEscapeCancels()
    {
        var output = Run(Plan, "CrowdControl", "Click Set", "Guide", "Circle", "SelNone", "Click Set", "Esc", "Panel");
        Assert.Equal(3, Regex.Matches(output, "Select a closed curve to fill").Count);
        Assert.Contains("Region: closed planar curve ✓ (picked)", output);
        Assert.Contains("Region pick cancelled.", output);
    }

    // Deleting the region says so in the label; Extract puts the saved curve back.
    [Fact]
    public void ExtractPutsBackTheDeletedRegionCurve()
    {
        var output = Run(Plan, [.. Populate, "SelName Rectangle", "Delete", "Panel", "Click Extract", "What"]);
        Assert.Contains("Region curve missing — press Extract to put the saved copy back.", Before(output, "Click Extract"));
        Assert.Matches(@"(?m)^ \S+ - PolylineCurve layer=\S+ box=0,0,0\.\.10,6,0$", output);
    }

    // Unlinked, the crowd stays when the region moves; linked again, it follows.
    [Fact]
    public void UnlinkKeepsTheCrowdWhenTheRegionMovesAndLinkFollowsAgain()
    {
        var output = Run(Plan, [.. Populate, "Click Unlink", "SelName Rectangle", "Move 0,20,0", "What", "Click Link", "Move 0,20,0", "What"]);
        var unlinked = Members(Before(output, "Click Link"));
        Assert.True(unlinked.Count > 1 && unlinked.All(m => m.MinY < 6));
        Assert.True(Members(output).Count > 1 && Members(output).All(m => m.MinY > 39.9));
    }
}
