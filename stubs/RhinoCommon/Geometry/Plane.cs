// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

public partial struct Plane
{
  public Plane(Point3d origin, Vector3d normal) { }
  public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection) { }
  public Point3d ClosestPoint(Point3d testPoint) { throw new NotImplementedException(); }
  public static PlaneFitResult FitPlaneToPoints(IEnumerable<Point3d> points, out Plane plane) { throw new NotImplementedException(); }
  public Point3d PointAt(double u, double v) { throw new NotImplementedException(); }
  public bool Rotate(double angle, Vector3d axis, Point3d centerOfRotation) { throw new NotImplementedException(); }
  public bool IsValid { get => throw new NotImplementedException(); }
  public Point3d Origin { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
  public static Plane Unset { get => throw new NotImplementedException(); }
  public static Plane WorldXY { get => throw new NotImplementedException(); }
  public Vector3d XAxis { get => throw new NotImplementedException(); }
  public Vector3d YAxis { get => throw new NotImplementedException(); }
  public Vector3d ZAxis { get => throw new NotImplementedException(); }
}
