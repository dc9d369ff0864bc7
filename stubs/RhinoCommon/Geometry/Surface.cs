// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

// Subclasses give Domain and PointAt; derivatives come from differences, closest points from a
// grid search refined by Gauss-Newton steps, and the shape tests from fits to samples.
public abstract partial class Surface : Rhino.Geometry.GeometryBase
{
  public abstract Interval Domain(int direction);
  public abstract Point3d PointAt(double u, double v);

  // The point at normalised parameters (0..1 over each direction's domain).
  internal Point3d At(double s, double t) => PointAt(Domain(0).ParameterAt(s), Domain(1).ParameterAt(t));

  internal (Vector3d du, Vector3d dv) Derivatives(double u, double v)
  {
    Interval a = Domain(0), b = Domain(1);
    return (Difference(s => PointAt(s, v), u, a), Difference(t => PointAt(u, t), v, b));
  }

  // Central differences, one-sided (second order) at the ends of the domain.
  internal static Vector3d Difference(Func<double, Point3d> f, double x, Interval d)
  {
    double h = d.Length * 1e-5;
    if (x - h < d.Min) return (f(x + h) - f(x)) * 2 / h - (f(x + 2 * h) - f(x)) / (2 * h);
    if (x + h > d.Max) return (f(x) - f(x - h)) * 2 / h - (f(x) - f(x - 2 * h)) / (2 * h);
    return (f(x + h) - f(x - h)) / (2 * h);
  }

  // The unit normal; at a singular point, the normal a little way into the domain.
  internal Vector3d NormalAt(double u, double v)
  {
    for (int k = 0; k < 3; k++)
    {
      var (du, dv) = Derivatives(u, v);
      var n = Vector3d.CrossProduct(du, dv);
      if (n.Unitize()) return n;
      u += (Domain(0).ParameterAt(0.5) - u) * 1e-4;
      v += (Domain(1).ParameterAt(0.5) - v) * 1e-4;
    }
    return Vector3d.ZAxis;
  }

  internal double Tiny => 1e-9 * Math.Max(1, ComputeBoundingBox().Diagonal.Length);

  // Side 0 is v at its start, 1 u at its end, 2 v at its end, 3 u at its start.
  internal Point3d[] Side(int side, int n) => Enumerable.Range(0, n).Select(i => (double)i / (n - 1))
    .Select(s => side switch { 0 => At(s, 0), 1 => At(1, s), 2 => At(s, 1), _ => At(0, s) }).ToArray();

  public bool IsSingular(int side)
  {
    if (side < 0 || side > 3) return false;
    var ps = Side(side, 9);
    var tiny = Tiny;
    return ps.All(p => p.DistanceTo(ps[0]) <= tiny);
  }

  // Nodes per direction of the grid the closest point search starts from.
  internal virtual int SearchGrid => 12;

  // Gauss-Newton from the three nearest grid nodes (two of them may face each other across a seam).
  public bool ClosestPoint(Point3d testPoint, out double u, out double v)
  {
    Interval a = Domain(0), b = Domain(1);
    int n = SearchGrid;
    var nodes = new List<(double d, double u, double v)>();
    for (int i = 0; i <= n; i++)
      for (int j = 0; j <= n; j++)
      {
        double s = a.ParameterAt((double)i / n), t = b.ParameterAt((double)j / n);
        nodes.Add((PointAt(s, t).DistanceToSquared(testPoint), s, t));
      }
    var best = nodes.OrderBy(x => x.d).Take(3).Select(x => Refine(x, testPoint, a, b)).MinBy(x => x.d);
    (u, v) = (best.u, best.v);
    return true;
  }

  (double d, double u, double v) Refine((double d, double u, double v) at, Point3d testPoint, Interval a, Interval b)
  {
    var (best, u, v) = at;
    for (int k = 0; k < 40; k++)
    {
      var (su, sv) = Derivatives(u, v);
      var r = testPoint - PointAt(u, v);
      double a11 = su * su, a12 = su * sv, a22 = sv * sv, l = 1e-12 * (a11 + a22) + 1e-300;
      a11 += l; a22 += l;
      double det = a11 * a22 - a12 * a12, b1 = su * r, b2 = sv * r;
      double du = (b1 * a22 - b2 * a12) / det, dv = (a11 * b2 - a12 * b1) / det;
      bool moved = false;
      for (double f = 1; f > 1e-3 && !moved; f /= 2)
      {
        double nu = Math.Clamp(u + du * f, a.Min, a.Max), nv = Math.Clamp(v + dv * f, b.Min, b.Max), d = PointAt(nu, nv).DistanceToSquared(testPoint);
        if (d < best) (best, moved, u, v) = (d, true, nu, nv);
      }
      if (!moved || Math.Abs(du) <= 1e-13 * a.Length && Math.Abs(dv) <= 1e-13 * b.Length) break;
    }
    return (best, u, v);
  }

  public Brep ToBrep() => BrepForm();
  internal virtual Brep BrepForm() => Brep.CreateFromSurface(this);

  public NurbsSurface ToNurbsSurface() => NurbsForm();
  // Exact where the subclass knows its NURBS form; otherwise a bilinear net through a grid of samples.
  internal virtual NurbsSurface NurbsForm() => NurbsSurface.Through(this, 32, 32);

  // A surface over a part of this one's domain, the same parameters giving the same points; null where
  // this kind cannot be cut down.
  internal virtual Surface Shrunk(Interval u, Interval v) => null;

  // The surface's own curve along a side (numbered as for IsSingular), where it knows one.
  internal virtual Curve SideCurve(int side) => null;

  internal virtual bool RevolutionAxis(out Line axis)
  {
    axis = default;
    return false;
  }

  internal override BoundingBox ComputeBoundingBox() => new(Samples(32));

  internal override bool CheckValid() => Domain(0).Length > 0 && Domain(1).Length > 0 && At(0.5, 0.5).IsValid;

  internal List<Point3d> Samples(int n)
  {
    var ps = new List<Point3d>();
    for (int i = 0; i <= n; i++)
      for (int j = 0; j <= n; j++) ps.Add(At((double)i / n, (double)j / n));
    return ps;
  }

  // Least squares by the normal equations; null when they are singular.
  internal static double[] Fit(IEnumerable<(double[] row, double rhs)> rows, int n)
  {
    var m = new double[n, n + 1];
    foreach (var (row, rhs) in rows)
      for (int i = 0; i < n; i++)
      {
        for (int j = 0; j < n; j++) m[i, j] += row[i] * row[j];
        m[i, n] += row[i] * rhs;
      }
    double scale = Enumerable.Range(0, n).Max(i => Math.Abs(m[i, i]));
    for (int c = 0; c < n; c++)
    {
      int p = Enumerable.Range(c, n - c).MaxBy(r => Math.Abs(m[r, c]));
      if (Math.Abs(m[p, c]) <= 1e-12 * scale) return null;
      for (int j = 0; j <= n; j++) (m[c, j], m[p, j]) = (m[p, j], m[c, j]);
      for (int r = 0; r < n; r++)
        if (r != c)
        {
          double f = m[r, c] / m[c, c];
          for (int j = c; j <= n; j++) m[r, j] -= f * m[c, j];
        }
    }
    return Enumerable.Range(0, n).Select(i => m[i, n] / m[i, i]).ToArray();
  }

  public bool TryGetSphere(out Sphere sphere, double tolerance)
  {
    sphere = Sphere.Unset;
    var ps = Samples(16);
    var o = ps[ps.Count / 2];
    var x = Fit(ps.Select(p => p - o).Select(d => (new[] { 2 * d.X, 2 * d.Y, 2 * d.Z, 1 }, d * d)), 4);
    if (x == null) return false;
    var c = o + new Vector3d(x[0], x[1], x[2]);
    double r = Math.Sqrt(x[3] + x[0] * x[0] + x[1] * x[1] + x[2] * x[2]);
    if (!(r > tolerance) || ps.Any(p => Math.Abs(p.DistanceTo(c) - r) > tolerance)) return false;
    sphere = new Sphere(c, r);
    return true;
  }

  // The samples as (height along the axis, distance from it), for the revolved shapes.
  bool Meridian(out Line axis, out Vector3d d, out (double h, double r)[] hr)
  {
    hr = null;
    d = default;
    if (!RevolutionAxis(out axis)) return false;
    d = axis.Direction;
    if (!d.Unitize()) return false;
    var (o, z) = (axis.From, d);
    hr = Samples(16).Select(p => { var w = p - o; double h = w * z; return (h, (w - z * h).Length); }).ToArray();
    return true;
  }

  public bool TryGetCylinder(out Cylinder cylinder, double tolerance)
  {
    cylinder = default;
    if (!Meridian(out var axis, out var d, out var hr)) return false;
    double r = hr.Average(p => p.r), h0 = hr.Min(p => p.h), h1 = hr.Max(p => p.h);
    if (r <= tolerance || h1 - h0 <= tolerance || hr.Any(p => Math.Abs(p.r - r) > tolerance)) return false;
    cylinder = new Cylinder(new Circle(new Plane(axis.From + d * h0, d), r), h1 - h0);
    return true;
  }

  public bool TryGetCone(out Cone cone, double tolerance)
  {
    cone = default;
    if (!Meridian(out var axis, out var d, out var hr)) return false;
    var x = Fit(hr.Select(p => (new[] { p.h, 1.0 }, p.r)), 2);
    if (x == null || hr.Max(p => p.r) - hr.Min(p => p.r) <= tolerance || hr.Any(p => Math.Abs(x[0] * p.h + x[1] - p.r) > tolerance)) return false;
    double apex = -x[1] / x[0], far = hr.MaxBy(p => Math.Abs(p.h - apex)).h, height = Math.Abs(far - apex);
    cone = new Cone(new Plane(axis.From + d * apex, far > apex ? d : -d), height, Math.Abs(x[0]) * height);
    return true;
  }

  public bool TryGetTorus(out Torus torus, double tolerance)
  {
    torus = default;
    if (!Meridian(out var axis, out var d, out var hr)) return false;
    var x = Fit(hr.Select(p => (new[] { 2 * p.r, 2 * p.h, 1.0 }, p.r * p.r + p.h * p.h)), 3);
    if (x == null) return false;
    double minor = Math.Sqrt(x[2] + x[0] * x[0] + x[1] * x[1]);
    if (!(minor > tolerance) || x[0] <= tolerance || hr.Any(p => Math.Abs(Math.Sqrt((p.r - x[0]) * (p.r - x[0]) + (p.h - x[1]) * (p.h - x[1])) - minor) > tolerance)) return false;
    torus = new Torus(new Plane(axis.From + d * x[1], d), x[0], minor);
    return true;
  }
}
