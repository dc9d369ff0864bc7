// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

// A surface of the brep bounded by a loop of trims in its (u, v) domain, counter-clockwise.
public partial class BrepFace : Rhino.Geometry.Surface
{
  internal readonly Brep Brep;
  internal int SurfaceIndex;
  // True when the loop is the four sides of the surface's domain.
  internal bool Whole;
  internal readonly List<BrepTrim> Loop = new();
  Point2d[] _poly;
  (Point2d uv, Point3d p)[] _rim;
  BoundingBox _box = BoundingBox.Unset;
  (Interval, Interval)? _loopBox;

  internal BrepFace(Brep brep, int surface) => (Brep, SurfaceIndex) = (brep, surface);

  public Surface UnderlyingSurface() => Brep.Surfaces[SurfaceIndex];

  public bool ChangeSurface(int surfaceIndex)
  {
    if (surfaceIndex < 0 || surfaceIndex >= Brep.Surfaces.Count) return false;
    SurfaceIndex = surfaceIndex;
    Brep.Rebuild();
    return true;
  }

  public override Interval Domain(int direction) => UnderlyingSurface().Domain(direction);
  public override Point3d PointAt(double u, double v) => UnderlyingSurface().PointAt(u, v);
  internal override int SearchGrid => UnderlyingSurface().SearchGrid;
  internal override bool RevolutionAxis(out Line axis) => UnderlyingSurface().RevolutionAxis(out axis);
  internal override NurbsSurface NurbsForm() => UnderlyingSurface().NurbsForm();
  public override GeometryBase Duplicate()
  {
    var b = new Brep();
    b.CopyFace(this);
    b.Rebuild();
    return b;
  }
  internal override Brep BrepForm() => (Brep)Duplicate();

  internal void Reset() => (_poly, _rim, _box, _loopBox) = (null, null, BoundingBox.Unset, null);

  // The loop as a polygon, without its closing point.
  internal Point2d[] Poly => _poly ??= Loop.SelectMany(t => t.Uv.SkipLast(1)).ToArray();
  internal (Point2d uv, Point3d p)[] Rim => _rim ??= Loop.SelectMany(t => t.Rim()).ToArray();

  internal (Interval u, Interval v) LoopBox()
  {
    var p = Poly;
    return _loopBox ??= (new Interval(p.Min(q => q.X), p.Max(q => q.X)), new Interval(p.Min(q => q.Y), p.Max(q => q.Y)));
  }

  // Inside the loop, or on it within a hair.
  internal bool Contains(double u, double v)
  {
    var (bu, bv) = LoopBox();
    return Curve.InPolygon(Poly, u, v, 1e-9 * (bu.Length + bv.Length)) != PointContainment.Outside;
  }

  // Points of the face: samples inside the loop and along it.
  internal IEnumerable<Point3d> Spread()
  {
    var (bu, bv) = LoopBox();
    for (int i = 0; i <= 16; i++)
      for (int j = 0; j <= 16; j++)
      {
        double u = bu.ParameterAt(i / 16.0), v = bv.ParameterAt(j / 16.0);
        if (Contains(u, v)) yield return PointAt(u, v);
      }
    foreach (var r in Rim) yield return r.p;
  }

  internal override BoundingBox ComputeBoundingBox() => _box.IsValid ? _box : _box = new BoundingBox(Spread());

  // The closest point of the face: of its surface when that lies inside the loop, else of its rim.
  internal double Closest(Point3d test, double within, out double u, out double v, out Point3d at)
  {
    var box = ComputeBoundingBox();
    at = Point3d.Unset;
    u = v = 0;
    double Gap(double a, double lo, double hi) => Math.Max(0, Math.Max(lo - a, a - hi));
    var (gx, gy, gz) = (Gap(test.X, box.Min.X, box.Max.X), Gap(test.Y, box.Min.Y, box.Max.Y), Gap(test.Z, box.Min.Z, box.Max.Z));
    if (gx * gx + gy * gy + gz * gz > within * within) return double.MaxValue;
    ClosestPoint(test, out u, out v);
    if (!Contains(u, v))
    {
      var rim = Rim;
      double best = double.MaxValue;
      for (int i = 0; i + 1 < rim.Length; i++)
      {
        var (f, e) = Curve.Nearest(rim[i].p, rim[i + 1].p, test);
        if (e < best) (best, u, v) = (e, rim[i].uv.X + (rim[i + 1].uv.X - rim[i].uv.X) * f, rim[i].uv.Y + (rim[i + 1].uv.Y - rim[i].uv.Y) * f);
      }
    }
    at = PointAt(u, v);
    return at.DistanceTo(test);
  }
}
