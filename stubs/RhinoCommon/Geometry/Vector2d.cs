// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

public partial struct Vector2d
{
  public Vector2d(double x, double y) { X = x; Y = y; }
  public double X { get; set; }
  public double Y { get; set; }
  public double Length => Math.Sqrt(X * X + Y * Y);
  public static Vector2d operator +(Vector2d vector1, Vector2d vector2) => new(vector1.X + vector2.X, vector1.Y + vector2.Y);
  public static Vector2d operator -(Vector2d vector1, Vector2d vector2) => new(vector1.X - vector2.X, vector1.Y - vector2.Y);
  public static Vector2d operator *(Vector2d vector, double t) => new(vector.X * t, vector.Y * t);
  public static Vector2d operator /(Vector2d vector, double t) => new(vector.X / t, vector.Y / t);
}
