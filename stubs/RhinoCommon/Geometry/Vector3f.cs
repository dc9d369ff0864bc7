// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

public partial struct Vector3f
{
  public Vector3f(float x, float y, float z) { X = x; Y = y; Z = z; }
  public float X { get; set; }
  public float Y { get; set; }
  public float Z { get; set; }
  public bool IsValid => RhinoMath.IsValidSingle(X) && RhinoMath.IsValidSingle(Y) && RhinoMath.IsValidSingle(Z);
  public bool IsZero => X == 0 && Y == 0 && Z == 0;

  public override string ToString() => FormattableString.Invariant($"{X},{Y},{Z}");
  public static double operator *(Vector3f point1, Vector3f point2) => (double)point1.X * point2.X + (double)point1.Y * point2.Y + (double)point1.Z * point2.Z;
}
