// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

// A piece of a face's loop: a polyline in the face's (u, v) domain, one unit of parameter a point,
// with the exact curve it runs along in space where that is known.
public partial class BrepTrim : Rhino.Geometry.Curve
{
  internal Point2d[] Uv;
  internal Curve Exact;
  internal BrepFace Face;
  internal BrepEdge EdgeRef;

  internal BrepTrim(Point2d[] uv, Curve exact) => (Uv, Exact) = (uv, exact);

  public BrepEdge Edge { get => EdgeRef; }

  public override Interval Domain { get => new(0, Uv.Length - 1); }
  public override Point3d PointAt(double t)
  {
    int i = Math.Clamp((int)Math.Floor(t), 0, Uv.Length - 2);
    var (a, b, f) = (Uv[i], Uv[i + 1], t - i);
    return new Point3d(a.X + (b.X - a.X) * f, a.Y + (b.Y - a.Y) * f, 0);
  }
  internal override IEnumerable<double> SampleParameters() => Enumerable.Range(0, Uv.Length).Select(i => (double)i);
  internal override bool IsPiecewiseLinear { get => true; }
  public override GeometryBase Duplicate() => new PolylineCurve(Samples);

  // Its (u, v) points with each segment cut into pieces on a curved surface, and their points in space.
  internal (Point2d uv, Point3d p)[] Rim()
  {
    var s = Face.UnderlyingSurface();
    int m = s is NurbsSurface { IsPlanePatch: true } ? 1 : Math.Max(1, 32 / (Uv.Length - 1));
    var rim = new List<(Point2d, Point3d)>();
    for (int i = 0; i + 1 < Uv.Length; i++)
      for (int k = i == 0 ? 0 : 1; k <= m; k++)
      {
        double f = (double)k / m, u = Uv[i].X + (Uv[i + 1].X - Uv[i].X) * f, v = Uv[i].Y + (Uv[i + 1].Y - Uv[i].Y) * f;
        rim.Add((new Point2d(u, v), s.PointAt(u, v)));
      }
    return rim.ToArray();
  }

  internal Point3d[] Image() => Exact?.Samples ?? Rim().Select(r => r.p).ToArray();
}
