// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

public partial struct Circle
{
  public Circle(Plane plane, double radius) { Plane = plane; Radius = radius; }
  public Circle(double radius) : this(Plane.WorldXY, radius) { }
  public Circle(Point3d center, double radius) : this(new Plane(center, Vector3d.ZAxis), radius) { }

  public Circle(Point3d point1, Point3d point2, Point3d point3)
  {
    Plane = Plane.Unset;
    Radius = 0;
    var a = point1 - point3; var b = point2 - point3;
    var n = Vector3d.CrossProduct(a, b);
    if (n.SquareLength <= 1e-24 * a.SquareLength * b.SquareLength) return;
    var center = point3 + Vector3d.CrossProduct(a.SquareLength * b - b.SquareLength * a, n) / (2 * n.SquareLength);
    Plane = new Plane(center, point1 - center, Vector3d.CrossProduct(n, point1 - center));
    Radius = center.DistanceTo(point1);
  }

  public Plane Plane { get; set; }
  public double Radius { get; set; }
  public Point3d Center { get => Plane.Origin; set => Plane = new Plane(Plane) { Origin = value }; }
  public Vector3d Normal => Plane.ZAxis;
  public double Diameter => 2 * Radius;
  public double Circumference => 2 * Math.PI * Math.Abs(Radius);
  public bool IsValid => Plane.IsValid && RhinoMath.IsValidDouble(Radius) && Radius > 0;
  public Point3d PointAt(double t) => Plane.PointAt(Radius * Math.Cos(t), Radius * Math.Sin(t));
  public Vector3d TangentAt(double t) => Plane.YAxis * Math.Cos(t) - Plane.XAxis * Math.Sin(t);

  public bool ClosestParameter(Point3d testPoint, out double t)
  {
    Plane.ClosestParameter(testPoint, out double s, out double u);
    t = s == 0 && u == 0 ? 0 : Math.Atan2(u, s);
    if (t < 0) t += RhinoMath.TwoPI;
    return IsValid;
  }

  public Point3d ClosestPoint(Point3d testPoint) => ClosestParameter(testPoint, out double t) ? PointAt(t) : Point3d.Unset;

  public BoundingBox BoundingBox
  {
    get
    {
      Vector3d x = Plane.XAxis, y = Plane.YAxis;
      var d = new Vector3d(Math.Sqrt(x.X * x.X + y.X * y.X), Math.Sqrt(x.Y * x.Y + y.Y * y.Y), Math.Sqrt(x.Z * x.Z + y.Z * y.Z)) * Math.Abs(Radius);
      return new BoundingBox(Center - d, Center + d);
    }
  }
}
