// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

public partial struct Plane : IEquatable<Plane>
{
  public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
  {
    var x = xDirection; x.Unitize();
    var z = Vector3d.CrossProduct(x, yDirection);
    if (!z.Unitize()) z = Vector3d.Zero;
    (Origin, XAxis, YAxis, ZAxis) = (origin, x, Vector3d.CrossProduct(z, x), z);
  }

  public Plane(Point3d origin, Vector3d normal)
  {
    var z = normal;
    if (!z.Unitize()) { (Origin, XAxis, YAxis, ZAxis) = (origin, Vector3d.Zero, Vector3d.Zero, Vector3d.Zero); return; }
    double ax = Math.Abs(z.X), ay = Math.Abs(z.Y), az = Math.Abs(z.Z);
    var seed = ax <= ay && ax <= az ? Vector3d.XAxis : ay <= az ? Vector3d.YAxis : Vector3d.ZAxis;
    var x = seed - z * (seed * z); x.Unitize();
    (Origin, XAxis, YAxis, ZAxis) = (origin, x, Vector3d.CrossProduct(z, x), z);
  }

  public Plane(Plane other) => this = other;
  public Point3d Origin { get; set; }
  public Vector3d XAxis { get; set; }
  public Vector3d YAxis { get; set; }
  public Vector3d ZAxis { get; set; }
  public static Plane WorldXY => new(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis);
  public static Plane Unset => new() { Origin = Point3d.Unset, XAxis = Vector3d.Unset, YAxis = Vector3d.Unset, ZAxis = Vector3d.Unset };

  public bool IsValid
  {
    get
    {
      const double tol = 1e-6;
      if (!Origin.IsValid || !XAxis.IsValid || !YAxis.IsValid || !ZAxis.IsValid) return false;
      if (Math.Abs(XAxis.Length - 1) > tol || Math.Abs(YAxis.Length - 1) > tol || Math.Abs(ZAxis.Length - 1) > tol) return false;
      if (Math.Abs(XAxis * YAxis) > tol || Math.Abs(YAxis * ZAxis) > tol || Math.Abs(ZAxis * XAxis) > tol) return false;
      return Vector3d.CrossProduct(XAxis, YAxis) * ZAxis > 0;
    }
  }

  public Point3d PointAt(double u, double v) => Origin + XAxis * u + YAxis * v;

  public bool ClosestParameter(Point3d testPoint, out double s, out double t)
  {
    var d = testPoint - Origin;
    (s, t) = (d * XAxis, d * YAxis);
    return IsValid;
  }

  public Point3d ClosestPoint(Point3d testPoint)
  {
    ClosestParameter(testPoint, out double s, out double t);
    return PointAt(s, t);
  }

  public bool Transform(Transform xform)
  {
    var o = Origin; o.Transform(xform);
    var x = Origin + XAxis; x.Transform(xform);
    var y = Origin + YAxis; y.Transform(xform);
    this = new Plane(o, x - o, y - o);
    return IsValid;
  }

  public bool Rotate(double angle, Vector3d axis, Point3d centerOfRotation) => Transform(Geometry.Transform.Rotation(angle, axis, centerOfRotation));

  public static PlaneFitResult FitPlaneToPoints(IEnumerable<Point3d> points, out Plane plane)
  {
    plane = Unset;
    var list = points?.Where(p => p.IsValid).ToList() ?? new List<Point3d>();
    if (list.Count < 2) return PlaneFitResult.Failure;
    var c = Point3d.Origin;
    foreach (var p in list) c += p;
    c /= list.Count;
    var a = new double[3, 3];
    foreach (var p in list)
    {
      double[] d = { p.X - c.X, p.Y - c.Y, p.Z - c.Z };
      for (int i = 0; i < 3; i++)
        for (int j = 0; j < 3; j++) a[i, j] += d[i] * d[j];
    }
    var (values, vectors) = Eigen(a);
    if (values[2] <= 0) return PlaneFitResult.Failure;
    var x = Signed(vectors[2]);
    var z = Signed(vectors[0]);
    plane = new Plane(c, x, Vector3d.CrossProduct(z, x));
    return values[1] <= values[2] * 1e-12 ? PlaneFitResult.Inconclusive : PlaneFitResult.Success;
  }

  static Vector3d Signed(Vector3d v)
  {
    double big = new[] { v.X, v.Y, v.Z }.MaxBy(Math.Abs);
    return big < 0 ? -v : v;
  }

  // Jacobi rotations on a symmetric 3x3 matrix; eigenvalues ascending with their unit vectors.
  static (double[], Vector3d[]) Eigen(double[,] a)
  {
    var v = new double[3, 3] { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } };
    for (int sweep = 0; sweep < 50; sweep++)
    {
      double off = Math.Abs(a[0, 1]) + Math.Abs(a[0, 2]) + Math.Abs(a[1, 2]);
      if (off <= 1e-300) break;
      for (int p = 0; p < 2; p++)
        for (int q = p + 1; q < 3; q++)
        {
          if (a[p, q] == 0) continue;
          double theta = 0.5 * Math.Atan2(2 * a[p, q], a[q, q] - a[p, p]);
          double c = Math.Cos(theta), s = Math.Sin(theta);
          for (int k = 0; k < 3; k++)
          {
            (a[k, p], a[k, q]) = (c * a[k, p] - s * a[k, q], s * a[k, p] + c * a[k, q]);
          }
          for (int k = 0; k < 3; k++)
          {
            (a[p, k], a[q, k]) = (c * a[p, k] - s * a[q, k], s * a[p, k] + c * a[q, k]);
            (v[k, p], v[k, q]) = (c * v[k, p] - s * v[k, q], s * v[k, p] + c * v[k, q]);
          }
        }
    }
    var order = new[] { 0, 1, 2 }.OrderBy(i => a[i, i]).ToArray();
    return (order.Select(i => a[i, i]).ToArray(), order.Select(i => new Vector3d(v[0, i], v[1, i], v[2, i])).ToArray());
  }

  public bool Equals(Plane other) => Origin == other.Origin && XAxis == other.XAxis && YAxis == other.YAxis && ZAxis == other.ZAxis;
  public override bool Equals(object obj) => obj is Plane p && Equals(p);
  public override int GetHashCode() => HashCode.Combine(Origin, XAxis, YAxis, ZAxis);
}
