// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

public partial struct Circle
{
  public Circle(Plane plane, double radius) { Plane = plane; Radius = radius; }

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
  public bool IsValid => Plane.IsValid && RhinoMath.IsValidDouble(Radius) && Radius > 0;

  public bool ClosestParameter(Point3d testPoint, out double t)
  {
    Plane.ClosestParameter(testPoint, out double s, out double u);
    t = s == 0 && u == 0 ? 0 : Math.Atan2(u, s);
    if (t < 0) t += RhinoMath.TwoPI;
    return IsValid;
  }
}
