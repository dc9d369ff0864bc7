// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

public partial struct Point2d
{
  public Point2d(double x, double y) { }
  public static Point2d Unset { get => throw new NotImplementedException(); }
  public double X { get => throw new NotImplementedException(); }
  public double Y { get => throw new NotImplementedException(); }
  public static Point2d operator +(Point2d point, Vector2d vector) => throw new NotImplementedException();
  public static Vector2d operator -(Point2d point1, Point2d point2) => throw new NotImplementedException();
}
