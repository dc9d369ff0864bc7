// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

public partial struct Point3d
{
  public Point3d(Point3f point) { }
  public Point3d(double x, double y, double z) { }
  public double DistanceTo(Point3d other) { throw new NotImplementedException(); }
  public double DistanceToSquared(Point3d other) { throw new NotImplementedException(); }
  public void Transform(Transform xform) { throw new NotImplementedException(); }
  public bool IsValid { get => throw new NotImplementedException(); }
  public static Point3d Origin { get => throw new NotImplementedException(); }
  public static Point3d Unset { get => throw new NotImplementedException(); }
  public double X { get => throw new NotImplementedException(); }
  public double Y { get => throw new NotImplementedException(); }
  public double Z { get => throw new NotImplementedException(); }
  public static Point3d operator +(Point3d point1, Point3d point2) => throw new NotImplementedException();
  public static Point3d operator +(Point3d point, Vector3d vector) => throw new NotImplementedException();
  public static Point3d operator /(Point3d point, double t) => throw new NotImplementedException();
  public static explicit operator Vector3d(Point3d point) => throw new NotImplementedException();
  public static implicit operator Point3d(Point3f point) => throw new NotImplementedException();
  public static Vector3d operator -(Point3d point1, Point3d point2) => throw new NotImplementedException();
  public static Point3d operator -(Point3d point, Vector3d vector) => throw new NotImplementedException();
}
