/*
 * Drives the whole program through ProgramTests.Run with lines typed as a user would type them,
 * then parses the members listed in its output and checks each arrangement setting by its effect
 * on them. Most tests compare a listing taken before a marker command with the last one. The tests
 * read Box as minimum x, y, z, then maximum x, y, z: Height uses z and the width checks use x.
 * Each test starts its own run, so no state passes between them.
 */
using Xunit;
using static CrowdControl.Tests.ProgramTests;
using Member = (string Id, string Crowd, string Kind, double[] Box);

namespace CrowdControl.Tests;

// Issue 16: the arrangement settings, each by its effect on the members.
public class ArrangementJobTests
{
    /// <summary>
    /// Selects the object named Ring, picks the Cube item and populates; the tests use it with the
    /// Sphere scene, and PopulateRing[..^1] drops the Populate click so settings can be changed
    /// first.
    /// </summary>
    static readonly string[] PopulateRing = { "CrowdControl", "SelName Ring", "Tree Cube", "Click Populate" };

    // The x each row of members starts at: one for aligned rows, two for staggered ones.
    static List<double> RowStarts(IEnumerable<Member> members) =>
        members.GroupBy(m => m.Box[1]).Select(row => row.Min(m => m.Box[0])).Distinct().ToList();

    /// <summary>
    /// Height is the z extent of the member's box, used to see scaling by Size to fit and by
    /// attractors.
    /// </summary>
    static double Height(Member m) => m.Box[5] - m.Box[2];

    // Pattern: Hex staggers the rows, Grid aligns them.
    [Fact]
    public void GridAlignsTheRowsAndHexStaggersThem()
    {
        // The default pattern gives two row starts, so it is staggered; once Grid is chosen, every
        // row starts at the same x.
        var output = Run(Plan, [.. Populate, "What", "Choose Pattern Grid", "What"]);
        Assert.Equal(2, RowStarts(Listed(Before(output, "Choose Pattern Grid"))).Count);
        Assert.Single(RowStarts(Listed(output)));
    }

    // Fit: Wrapped spaces the members along the sphere, Flat in the region's plane.
    [Fact]
    public void WrappedFitSpacesTheMembersAlongTheSurface()
    {
        // On the sphere, Flat fits fewer members than the default Wrapped fit, so the listing
        // before the change must be the longer one.
        var output = Run(Sphere, [.. PopulateRing, "What", "Choose Fit Flat", "What"]);
        Assert.True(Listed(Before(output, "Choose Fit Flat")).Count > Listed(output).Count);
    }

    // Keep inside region.
    [Fact]
    public void KeepInsideHoldsTheMembersOffTheBoundary()
    {
        // With Keep inside on, no member starts below x = 0.5; with it off, the leftmost member
        // reaches x = 0 to three decimals.
        var output = Run(Plan, [.. Populate, "What", "Check Keep inside region off", "What"]);
        Assert.True(Listed(Before(output, "Check Keep inside region off")).Min(m => m.Box[0]) >= 0.5);
        Assert.Equal(0, Listed(output).Min(m => m.Box[0]), 3);
    }

    // Fill gaps.
    [Fact]
    public void FillGapsAddsMembersBetweenTheWrappedRows()
    {
        // Fill gaps can only add members, so the count must rise.
        var output = Run(Sphere, [.. PopulateRing, "What", "Check Fill gaps on", "What"]);
        Assert.True(Listed(output).Count > Listed(Before(output, "Check Fill gaps on")).Count);
    }

    // Size to fit.
    [Fact]
    public void SizeToFitSizesTheMembersByTheirRoom()
    {
        // Random spacing gives the members differing room, so Size to fit must yield more than
        // five distinct heights, each within 0.5 to 1.5.
        var output = Run(Plan, [.. Populate, "Choose Pattern Random", "Check Size to fit on", "What"]);
        var heights = Listed(output).Select(Height).ToList();
        Assert.True(heights.Distinct().Count() > 5);
        Assert.All(heights, h => Assert.InRange(h, 0.5, 1.5));
    }

    // Spacing X and Y, with the lock.
    [Fact]
    public void SpacingSetsTheGapsAndTheLockCarriesXToY()
    {
        var output = Run(Plan, [.. Populate, "Check Values on", "Type Spacing X 0.5", "What", "Check Spacing off", "Type Spacing Y 1", "What"]);
        // Pitch takes the lowest row, then the x distance between its first two members and the y
        // distance between the first two rows.
        static (double X, double Y) Pitch(List<Member> members)
        {
            var rows = members.Select(m => m.Box[1]).Distinct().Order().ToList();
            var row = members.Where(m => m.Box[1] == rows[0]).Select(m => m.Box[0]).Order().ToList();
            return (Math.Round(row[1] - row[0], 3), Math.Round(rows[1] - rows[0], 3));
        }
        // The test expects pitches of 1.5 and 2.0: a member one unit wide plus a gap of 0.5, which
        // the lock also carries to Y, and then the same member plus the unlocked Y gap of 1.
        Assert.Equal((1.5, 1.5), Pitch(Listed(Before(output, "Check Spacing off"))));
        Assert.Equal((1.5, 2.0), Pitch(Listed(output)));
    }

    // Offset.
    [Fact]
    public void OffsetShiftsEveryOtherRow()
    {
        // Grid aligns the rows, so any spread in the row starts comes from the offset alone: 0.25
        // between them.
        var output = Run(Plan, "CrowdControl", "SelName Rectangle", "Tree Cube", "Choose Pattern Grid", "Click Populate", "Check Values on", "Type Offset 0.25", "What");
        var starts = RowStarts(Listed(output));
        Assert.Equal(0.25, starts.Max() - starts.Min(), 3);
    }

    // Depth.
    [Fact]
    public void DepthSinksTheMembersIntoTheSurface()
    {
        var output = Run(Sphere, [.. PopulateRing, "What", "Check Values on", "Type Depth 0.5", "What"]);
        // The highest member top drops by exactly the depth, 0.5, to two decimals.
        Assert.Equal(Listed(Before(output, "Check Values on")).Max(m => m.Box[5]) - 0.5, Listed(output).Max(m => m.Box[5]), 2);
    }

    // Order.
    [Fact]
    public void OrderBelowOneJittersTheMembers()
    {
        // Aligned rows share a few y minimums; more than 20 distinct ones shows that the members
        // were jittered.
        var output = Run(Plan, [.. Populate, "Check Values on", "Type Order 0.5", "What"]);
        Assert.True(Listed(output).Select(m => m.Box[1]).Distinct().Count() > 20);
    }

    // Guide Set… and Automatic.
    [Fact]
    public void AGuideCurveTurnsTheRowsAndAutomaticStraightensThem()
    {
        // A turned unit cube has an axis-aligned box wider than 1, so a width above 1.1 shows the
        // guide turned the rows, and widths of exactly 1 after Automatic show they are straight
        // again.
        var output = Run(Plan, [.. Populate, "SelNone", "Check Values on", "Click Guide Set", "Guide", "What", "Click Guide Set", "Automatic", "What"]);
        Assert.Contains(Listed(Before(output, "Click Guide Set")), m => m.Box[3] - m.Box[0] > 1.1);
        Assert.All(Listed(output), m => Assert.Equal(1, m.Box[3] - m.Box[0], 3));
    }

    // Side Pick….
    [Fact]
    public void SidePickFillsTheOtherSideOfTheRing()
    {
        var output = Run(Sphere, [.. PopulateRing, "Check Values on", "Click Side Pick", "0,0,-10", "What"]);
        Assert.True(Listed(output).Min(m => m.Box[2]) < -9);
    }

    // Attractors Set… and Clear, and Reach.
    [Fact]
    public void AttractorsShrinkTheMembersNearThemWithinTheReach()
    {
        var output = Run(Plan, [.. Populate, "SelNone", "Check Values on", "Click Attract Set", "Attractor", "What", "Type Reach 2", "What", "Click Attract Clear", "What"]);
        // Shrunk counts the members under 0.99 high in a listing.
        int Shrunk(string upTo) => Listed(upTo).Count(m => Height(m) < 0.99);
        // The member at the attractor (5, 3) is shrunk to about half.
        var nearest = Listed(Before(output, "Type Reach 2")).MinBy(m => Math.Abs(m.Box[0] + m.Box[3] - 10) + Math.Abs(m.Box[1] + m.Box[4] - 6));
        Assert.InRange(Height(nearest), 0.5, 0.6);
        // A reach of 2 must leave at least one member shrunk but fewer than before, and Clear must
        // leave none.
        Assert.InRange(Shrunk(Before(output, "Click Attract Clear")), 1, Shrunk(Before(output, "Type Reach 2")) - 1);
        Assert.Equal(0, Shrunk(output));
    }

    // Deform to surface: Cancel keeps the blocks, OK wraps the members (Scale 4 keeps the crowd small).
    [Fact]
    public void DeformCancelKeepsTheBlocksAndOkWrapsThem()
    {
        // Scale 4 is typed before the first Populate, so every later listing uses it.
        var output = Run(Sphere, [.. PopulateRing[..^1], "Check Values on", "Type Scale 4", "Click Populate",
            "Check Deform to surface on", "Cancel", "What", "Check Deform to surface on", "OK", "What"]);
        var kept = Listed(Before(output, "Check Deform to surface on"));
        Assert.All(kept, m => Assert.Equal("block", m.Kind));
        // OK turns each kept block into a Brep, one for one, in the same order.
        Assert.Equal(kept.Select(_ => "Brep"), Listed(output).Select(m => m.Kind));
    }

    // Viewport handles.
    [Fact]
    public void TheViewportHandlesBoxShowsAndHidesTheHandles()
    {
        // Handles are checked on a selected member after a redraw; After takes the output past the
        // last Redraw, once the box is cleared.
        var output = Run(Plan, [.. Populate, "What", "SelId {member}", "Redraw", "Check Viewport handles off", "Redraw"]);
        Assert.Contains("Badge: ", Before(output, "Check Viewport handles off"));
        Assert.DoesNotContain("Badge", After(output, "Redraw"));
    }

    // Match…: the Rectangle's crowd, turned to Grid, takes the Circle crowd's Hex (the Circle lies past x = 17).
    [Fact]
    public void MatchCopiesAnotherCrowdsSettings()
    {
        var output = Run(Plan, "CrowdControl", "SelName Circle", "Tree Cube", "Click Populate", "What",
            "SelNone", "SelName Rectangle", "Click Populate", "Choose Pattern Grid", "Click Match", "{member}", "What");
        // Only the members with x below 10 are checked, and their two row starts show that Match
        // replaced the chosen Grid with a staggered pattern.
        Assert.Equal(2, RowStarts(Listed(output).Where(m => m.Box[0] < 10)).Count);
    }
}
