// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

public partial struct Point2d
{
  public Point2d(double x, double y) { X = x; Y = y; }
  public double X { get; set; }
  public double Y { get; set; }
  public static Point2d Unset => new(RhinoMath.UnsetValue, RhinoMath.UnsetValue);
  public override string ToString() => FormattableString.Invariant($"{X},{Y}");
  public static Point2d operator +(Point2d point, Vector2d vector) => new(point.X + vector.X, point.Y + vector.Y);
  public static Vector2d operator -(Point2d point1, Point2d point2) => new(point1.X - point2.X, point1.Y - point2.Y);
}
