// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

public partial struct Sphere
{
  public Sphere(Plane equatorialPlane, double radius) { EquatorialPlane = equatorialPlane; Radius = radius; }
  public Sphere(Point3d center, double radius) : this(new Plane(center, Vector3d.ZAxis), radius) { }
  public Plane EquatorialPlane { get; set; }
  public double Radius { get; set; }
  public Point3d Center { get => EquatorialPlane.Origin; set => EquatorialPlane = new Plane(EquatorialPlane) { Origin = value }; }
  public double Diameter => 2 * Radius;
  public Point3d NorthPole => Center + EquatorialPlane.ZAxis * Radius;
  public Point3d SouthPole => Center - EquatorialPlane.ZAxis * Radius;
  public static Sphere Unset => new(Plane.Unset, RhinoMath.UnsetValue);
  public bool IsValid => EquatorialPlane.IsValid && RhinoMath.IsValidDouble(Radius) && Radius > 0;
  public BoundingBox BoundingBox => new(Center - new Vector3d(Radius, Radius, Radius), Center + new Vector3d(Radius, Radius, Radius));

  public Vector3d NormalAt(double longitudeRadians, double latitudeRadians)
  {
    var p = EquatorialPlane;
    return (p.XAxis * Math.Cos(longitudeRadians) + p.YAxis * Math.Sin(longitudeRadians)) * Math.Cos(latitudeRadians) + p.ZAxis * Math.Sin(latitudeRadians);
  }

  public Point3d PointAt(double longitudeRadians, double latitudeRadians) => Center + NormalAt(longitudeRadians, latitudeRadians) * Radius;

  public bool ClosestParameter(Point3d testPoint, out double longitudeRadians, out double latitudeRadians)
  {
    var d = testPoint - Center;
    var p = EquatorialPlane;
    double x = d * p.XAxis, y = d * p.YAxis, z = d * p.ZAxis;
    longitudeRadians = x == 0 && y == 0 ? 0 : Math.Atan2(y, x);
    if (longitudeRadians < 0) longitudeRadians += RhinoMath.TwoPI;
    latitudeRadians = d.IsZero ? 0 : Math.Atan2(z, Math.Sqrt(x * x + y * y));
    return IsValid;
  }

  public Point3d ClosestPoint(Point3d testPoint) => ClosestParameter(testPoint, out double u, out double v) ? PointAt(u, v) : Point3d.Unset;
}
