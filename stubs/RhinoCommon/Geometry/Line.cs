// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

public partial struct Line
{
  public Line(Point3d from, Point3d to) { From = from; To = to; }
  public Point3d From { get; set; }
  public Point3d To { get; set; }
  public Vector3d Direction => To - From;
  public double Length => From.DistanceTo(To);
  public bool IsValid => From.IsValid && To.IsValid && From != To;
  public Point3d PointAt(double t) => From + (To - From) * t;

  public double ClosestParameter(Point3d testPoint)
  {
    var d = Direction;
    double dd = d * d;
    return dd > 0 ? (testPoint - From) * d / dd : 0;
  }

  public Point3d ClosestPoint(Point3d testPoint, bool limitToFiniteSegment)
  {
    double t = ClosestParameter(testPoint);
    return PointAt(limitToFiniteSegment ? Math.Clamp(t, 0, 1) : t);
  }
}
