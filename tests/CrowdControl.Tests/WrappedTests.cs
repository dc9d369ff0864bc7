using CrowdControl.Arrangement;
using Rhino;
using Rhino.Geometry;
using Xunit;

namespace CrowdControl.Tests;

public class WrappedTests
{
    // A sphere of radius 10 about the origin, and the circle of latitude at height 6 around its cap.
    static readonly Brep Ball = Brep.CreateFromRevSurface(RevSurface.CreateFromSphere(new Sphere(Point3d.Origin, 10)), false, false);
    static readonly Curve Latitude = new Circle(new Plane(new Point3d(0, 0, 6), Vector3d.ZAxis), 8).ToNurbsCurve();

    static BaseSurface BaseOf(GeometryBase geometry, Curve region)
    {
        var doc = RhinoDoc.CreateHeadless(null);
        doc.Objects.Add(geometry, null);
        var found = BaseSurface.FindFor(doc, region, Guid.Empty, out var error);
        Assert.True(found != null, error);
        return found;
    }

    [Fact]
    public void ARegionCurveIsolatesItsPatchOnASphereAndOnAPlanarBrep()
    {
        // The cap above height 6 has area 2 pi r h = 80 pi.
        var cap = MeshRegion.Create(BaseOf(Ball, Latitude), Latitude, 0.5, out var error);
        Assert.True(cap != null, error);
        Assert.InRange(cap.Area, 80 * Math.PI * 0.85, 80 * Math.PI * 1.03);
        var patch = cap.PatchMesh();
        Assert.All(patch.Vertices, v => Assert.True(v.Z > 5.3, $"{v.Z}"));

        // A disc of radius 3 inside a 20 by 20 planar square.
        var square = new Polyline(new[] { new Point3d(-10, -10, 0), new Point3d(10, -10, 0), new Point3d(10, 10, 0), new Point3d(-10, 10, 0), new Point3d(-10, -10, 0) });
        var disc = new Circle(new Plane(new Point3d(2, 1, 0), Vector3d.ZAxis), 3).ToNurbsCurve();
        var region = MeshRegion.Create(BaseOf(Brep.CreatePlanarBreps(square.ToNurbsCurve(), 0.001)[0], disc), disc, 0.3, out error);
        Assert.True(region != null, error);
        Assert.InRange(region.Area, 9 * Math.PI * 0.75, 9 * Math.PI * 1.03);
        Assert.All(region.PatchMesh().Vertices, v => Assert.True(new Point3d(v.X, v.Y, 0).DistanceTo(new Point3d(2, 1, 0)) < 3.7));
    }

    [Fact]
    public void WrappedRowsFillTheCapAtTheSpacingAsked()
    {
        var input = new ArrangementInput
        {
            Region = Latitude, Base = BaseOf(Ball, Latitude), Plane = Plane.WorldXY,
            FootprintWidth = 1, FootprintDepth = 1, SpacingX = 0.5, SpacingY = 0.5,
        };
        var rows = new RowArrangement(PackMode.Grid);
        var placed = rows.Generate(input).Select(p => p.Frame.Origin).ToList();
        Assert.True(placed.Count > 0, rows.LastError);

        // A 1.5 step over the cap's 80 pi gives about 112 places; each lies on the sphere inside
        // the cap, and its nearest neighbour is a step away.
        Assert.InRange(placed.Count, 90, 120);
        Assert.All(placed, p => Assert.True(Math.Abs(p.DistanceTo(Point3d.Origin) - 10) < 0.05 && p.Z > 5.8, $"{p}"));
        Assert.All(placed, p => Assert.InRange(placed.Where(q => q.DistanceTo(p) > 0).Min(q => q.DistanceTo(p)), 1.45, 1.55));
    }

    [Fact]
    public void ARevolvedBaseIsReadAsARevolution()
    {
        // A vase turned about the z axis, given as a plain NURBS surface so its axis must be fitted.
        var profile = new PolylineCurve(Enumerable.Range(0, 13).Select(i => new Point3d(3 + Math.Sin(i * 0.5), 0, i)));
        var vase = RevSurface.Create(profile, new Line(new Point3d(1, 2, 0), new Point3d(1, 2, 1)), 0, 2 * Math.PI);
        Assert.True(RevolveFit.TryFind(Brep.CreateFromSurface(vase.ToNurbsSurface()), 0.01, out var revolved));

        var axis = revolved.Axis.Direction;
        axis.Unitize();
        Assert.True(Math.Abs(axis.Z) > 0.999, $"{axis}");
        Assert.True(revolved.Axis.ClosestPoint(new Point3d(1, 2, 5), false).DistanceTo(new Point3d(1, 2, 5)) < 0.2);
        Assert.True(RevolveFit.RadiusVaries(revolved));
    }

    [Fact]
    public void UvBandsFillAPartRevolutionFromItsStartAngle()
    {
        // A wall of radius 5 turned from a quarter turn to a half turn: it lies where x < 0 < y.
        var wall = RevSurface.Create(new LineCurve(new Point3d(5, 0, 0), new Point3d(5, 0, 6)), new Line(Point3d.Origin, new Point3d(0, 0, 1)), Math.PI / 2, Math.PI);
        var doc = RhinoDoc.CreateHeadless(null);
        var based = BaseSurface.FromObject(doc.Objects.FindId(doc.Objects.Add(Brep.CreateFromRevSurface(wall, false, false), null)));
        var input = new ArrangementInput
        {
            Base = based, WholeBase = true, Plane = Plane.WorldXY, GuideUvMesh = based.UvMesh(doc), UseSurfaceUv = true,
            FootprintWidth = 1, FootprintDepth = 1, SpacingX = 0.5, SpacingY = 0.5,
        };
        var uv = new UvArrangement(PackMode.Grid);
        var placed = uv.Generate(input).Select(p => p.Frame.Origin).ToList();
        Assert.True(uv.LastBanded);
        Assert.All(placed, p => Assert.True(p.X < 1e-6 && p.Y > -1e-6, $"{p}"));
        Assert.Contains(placed, p => p.X < -2 && p.Y > 2);
    }
}
