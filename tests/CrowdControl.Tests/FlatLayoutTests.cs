/*
 * Checks the flat arrangements directly, without the program. Each test builds an ArrangementInput
 * on the world XY plane over a 10 × 6 rectangle or a radius-5 disc, asks an arrangement for
 * placements, and then checks their count, containment, orientation, or the distance from each
 * origin to its nearest neighbour.
 */
using CrowdControl.Arrangement;
using Rhino.Geometry;
using Xunit;

namespace CrowdControl.Tests;

public class FlatLayoutTests
{
    /// <summary>
    /// Closed 10 × 6 polyline with one corner at the origin; it is shared read-only by every test.
    /// </summary>
    static readonly Curve Rectangle = new PolylineCurve(new[]
        { new Point3d(0, 0, 0), new Point3d(10, 0, 0), new Point3d(10, 6, 0), new Point3d(0, 6, 0), new Point3d(0, 0, 0) });

    /// <summary>
    /// Circle of radius 5 centred on the origin.
    /// </summary>
    static readonly Curve Disc = new Circle(Plane.WorldXY, 5).ToNurbsCurve();

    /// <summary>
    /// Square footprint and the same spacing both ways; rotation, roundness, seed and keep-inside
    /// stay at their defaults until a test sets them.
    /// </summary>
    static ArrangementInput Input(Curve region, double footprint = 1, double spacing = 1) => new ArrangementInput
    {
        Region = region, Plane = Plane.WorldXY, FootprintWidth = footprint, FootprintDepth = footprint,
        SpacingX = spacing, SpacingY = spacing,
    };

    /// <summary>
    /// Skips index i itself, so it needs at least two placements; with only one, Min has nothing to
    /// compare and throws.
    /// </summary>
    static double Nearest(IReadOnlyList<Placement> placed, int i) => placed.Where((_, j) => j != i)
        .Min(p => p.Frame.Origin.DistanceTo(placed[i].Frame.Origin));

    /// <summary>
    /// Width 1 plus spacing 1 gives a pitch of 2. Hex rows sit 0.866 + 1 = 1.866 apart, but
    /// neighbours along a row stay 2 apart, so every mode expects a nearest distance of 2.
    /// </summary>
    [Theory]
    // A 1-wide footprint with spacing 1 steps 2 along and across; points on the rim are not inside.
    [InlineData(PackMode.Grid, 0.0, 8, 16)]
    [InlineData(PackMode.Brick, 0.0, 9, 16)]
    // Round members nest: the hex row pitch shrinks to sqrt(3)/2 of the depth, plus the spacing.
    [InlineData(PackMode.Hex, 1.0, 14, 19)]
    public void PackLaysItsLatticeInsideARectangleAndACircle(PackMode mode, double roundness, int inRectangle, int inCircle)
    {
        // The same input is used for both regions; only the region changes.
        foreach (var (region, count) in new[] { (Rectangle, inRectangle), (Disc, inCircle) })
        {
            var input = Input(region);
            input.Roundness = roundness;
            // The arrangement is built from the mode directly, without ArrangementChoice.
            var placed = new PackArrangement(mode).Generate(input);

            Assert.Equal(count, placed.Count);
            Assert.All(placed, p => Assert.Equal(PointContainment.Inside, region.Contains(p.Frame.Origin, Plane.WorldXY, 0.001)));
            // Compared to 6 decimal places.
            Assert.All(Enumerable.Range(0, placed.Count), i => Assert.Equal(2.0, Nearest(placed, i), 6));
        }
    }

    [Fact]
    public void TheAngleTurnsTheMembersOfAFlatLayout()
    {
        var input = Input(Rectangle);
        // With a fixed 90° turn, each frame's X axis should point along world Y.
        input.Rotation = RotationMode.Fixed;
        input.RotationAngle = 90;
        // The arrangement is picked from pattern and fit.
        var placed = ArrangementChoice.Resolve(ArrangementPattern.Grid, ArrangementFit.Flat).Generate(input);

        Assert.NotEmpty(placed);
        Assert.All(placed, p => Assert.True(p.Frame.XAxis.Y > 0.999, p.Frame.XAxis.ToString()));
    }

    [Fact]
    public void RandomKeepsItsGap()
    {
        var input = Input(Rectangle, footprint: 0.5, spacing: 0.2);
        input.Rotation = RotationMode.Random;
        input.Seed = 7;
        var placed = new SurfaceArrangement().Generate(input);

        Assert.True(placed.Count > 5);
        // Turned at any angle, a 0.5 square can reach its diagonal, 0.7071, so the least allowed
        // gap is 0.7071 + 0.2 = 0.9071.
        double gap = Math.Sqrt(0.5) + 0.2;
        Assert.All(Enumerable.Range(0, placed.Count), i => Assert.True(Nearest(placed, i) >= gap - 1e-9));
    }

    [Fact]
    public void ATooSmallRegionPlacesNothingAndSaysWhy()
    {
        var tiny = new PolylineCurve(new[] { new Point3d(0, 0, 0), new Point3d(0.2, 0, 0), new Point3d(0.2, 0.2, 0), new Point3d(0, 0.2, 0), new Point3d(0, 0, 0) });
        // A 2-wide footprint is ten times the 0.2 region.
        var input = Input(tiny, footprint: 2);
        input.KeepInside = true;
        input.ClearanceRadius = 1;
        var random = new SurfaceArrangement();

        // Kept inside, a member as wide as the region has nowhere to stand.
        Assert.Empty(random.Generate(input));
        // LastError is only meaningful after Generate has run.
        Assert.StartsWith("Nothing placed", random.LastError);
    }
}
