// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

public partial struct Vector2d
{
  public double Length { get => throw new NotImplementedException(); }
  public static Vector2d operator +(Vector2d vector1, Vector2d vector2) => throw new NotImplementedException();
  public static Vector2d operator /(Vector2d vector, double t) => throw new NotImplementedException();
  public static Vector2d operator *(Vector2d vector, double t) => throw new NotImplementedException();
  public static Vector2d operator -(Vector2d vector1, Vector2d vector2) => throw new NotImplementedException();
}
