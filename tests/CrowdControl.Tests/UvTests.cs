/*
 * Builds small quad meshes with texture coordinates to test UvSheets and UvSettle. UvSheets.Split
 * groups faces into sheets and keeps each result until Forget is called. A sphere cap mapped by
 * longitude and latitude gives UvSettle a stretched layout whose spacing it must even out.
 */
using CrowdControl.Arrangement;
using Rhino.Geometry;
using Xunit;

namespace CrowdControl.Tests;

public class UvTests
{
    // A grid of quads over (x, y) in [x0, x0 + n] × [0, m], mapped by uv(x, y), with its own vertices.
    static void AddGrid(Mesh mesh, int n, int m, double x0, Func<double, double, Point3d> at, Func<double, double, (double u, double v)> uv)
    {
        // Offsets face indices so they point to this grid's vertices and not to those of earlier
        // grids.
        int first = mesh.Vertices.Count;
        for (int j = 0; j <= m; j++)
            for (int i = 0; i <= n; i++)
            {
                var p = at(x0 + i, j);
                mesh.Vertices.Add(p.X, p.Y, p.Z);
                var (u, v) = uv(x0 + i, j);
                mesh.TextureCoordinates.Add(u, v);
            }
        for (int j = 0; j < m; j++)
            for (int i = 0; i < n; i++)
            {
                // Vertices run in rows of n + 1; with n = 2 the first quad is first, first + 1,
                // first + 4, first + 3.
                int a = first + j * (n + 1) + i;
                mesh.Faces.AddFace(a, a + 1, a + n + 2, a + n + 1);
            }
    }

    static Point3d Flat(double x, double y) => new Point3d(x, y, 0);

    [Fact]
    public void TwoIslandsSplitIntoTwoSheetsThatShareNoFace()
    {
        var mesh = new Mesh();
        AddGrid(mesh, 2, 2, 0, Flat, (x, y) => (x / 10, y / 10));
        // This grid spans x 5 to 7 and v 0.5 to 0.7, so it shares no position or coordinate with
        // the first.
        AddGrid(mesh, 2, 2, 5, Flat, (x, y) => (x / 10, 0.5 + y / 10));

        var sheets = UvSheets.Split(mesh);

        Assert.Equal(2, sheets.Count);
        Assert.All(sheets, s => Assert.Equal(4, s.Faces.Count));
        Assert.True(sheets[0].GetBoundingBox(true).Max.X <= 2 && sheets[1].GetBoundingBox(true).Min.X >= 5);
        // Splitting must leave the input mesh's eight faces in place.
        Assert.Equal(8, mesh.Faces.Count);
    }

    [Fact]
    public void UnweldedCopiesJoinButASeamNeverDoes()
    {
        // Two parts meet along x = 2 with one layout: appended unwelded, they are one sheet.
        var joined = new Mesh();
        AddGrid(joined, 2, 2, 0, Flat, (x, y) => (x / 10, y / 10));
        // Both grids have the column x = 2 with u = 0.2, so the matching edge joins them.
        AddGrid(joined, 2, 2, 2, Flat, (x, y) => (x / 10, y / 10));
        Assert.Single(UvSheets.Split(joined));

        // The same parts with the second's layout moved: the same positions, other coordinates.
        var seam = new Mesh();
        AddGrid(seam, 2, 2, 0, Flat, (x, y) => (x / 10, y / 10));
        // Shifting v by 0.5 gives the shared edge different coordinates, so it becomes a seam.
        AddGrid(seam, 2, 2, 2, Flat, (x, y) => (x / 10, 0.5 + y / 10));
        Assert.Equal(2, UvSheets.Split(seam).Count);

        Assert.Empty(UvSheets.Split(null));
        Assert.Empty(UvSheets.Split(new Mesh()));
    }

    [Fact]
    public void SplitKeepsItsSheetsUntilForget()
    {
        var mesh = new Mesh();
        AddGrid(mesh, 2, 2, 0, Flat, (x, y) => (x / 10, y / 10));

        var first = UvSheets.Split(mesh);
        // The same reference back shows the result is cached for this mesh until Forget clears it.
        Assert.Same(first[0], UvSheets.Split(mesh)[0]);
        UvSheets.Forget();
        Assert.NotSame(first[0], UvSheets.Split(mesh)[0]);
    }

    [Fact]
    public void SettleEvensTheSpacingOnAStretchedLayout()
    {
        // A cap of a sphere mapped by longitude and latitude: no flat layout of it is true to length.
        var mesh = new Mesh();
        // Longitude runs from 0 to pi and latitude from -1.2 to 1.2 radians on radius 10, while u
        // and v each span 0 to 1.
        AddGrid(mesh, 24, 12, 0,
            (x, y) => { double lon = x / 24 * Math.PI, lat = (y / 12 - 0.5) * 2.4; return new Point3d(10 * Math.Cos(lat) * Math.Cos(lon), 10 * Math.Cos(lat) * Math.Sin(lon), 10 * Math.Sin(lat)); },
            (x, y) => (x / 24, y / 12));
        var drape = UvDrape.For(mesh, 0, out var error);
        Assert.True(drape != null, error);

        double step = 1.5;
        var box = drape.Flat.GetBoundingBox(true);
        var spots = new List<Point3d>();
        // Spots on a 1.5 grid over the flat layout's box, keeping only those that fall on the
        // layout.
        for (double y = box.Min.Y; y <= box.Max.Y; y += step)
            for (double x = box.Min.X; x <= box.Max.X; x += step)
                if (drape.IsOnLayout(new Point3d(x, y, 0))) spots.Add(new Point3d(x, y, 0));
        var before = spots.ToArray();

        UvSettle.Run(drape, spots, step, step * 0.25, step * 0.25);

        // Settling may move spots by at most a quarter step, but must keep their count, z = 0, and
        // each spot on the layout.
        Assert.Equal(before.Length, spots.Count);
        Assert.All(Enumerable.Range(0, spots.Count), i =>
        {
            Assert.True(before[i].DistanceTo(spots[i]) <= step * 0.25 + 1e-9);
            Assert.Equal(0, spots[i].Z);
            Assert.True(drape.IsOnLayout(spots[i]));
        });
        Assert.True(Spread(drape, spots, before, step) < Spread(drape, before, before, step));
    }

    // The spread of neighbour distances on the surface, neighbours being those a step apart as laid.
    static double Spread(UvDrape drape, IList<Point3d> spots, Point3d[] laid, double step)
    {
        var lengths = new List<double>();
        for (int i = 0; i < laid.Length; i++)
            for (int j = i + 1; j < laid.Length; j++)
                if (Math.Abs(laid[i].DistanceTo(laid[j]) - step) < 1e-6
                    && drape.TryOnSurface(spots[i], out var a) && drape.TryOnSurface(spots[j], out var b))
                    lengths.Add(a.DistanceTo(b));
        double mean = lengths.Average();
        // Standard deviation over mean, so lengths 1, 2 and 3 give 0.816 / 2 ≈ 0.41.
        return Math.Sqrt(lengths.Average(l => (l - mean) * (l - mean))) / mean;
    }
}
