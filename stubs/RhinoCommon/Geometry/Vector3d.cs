// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

public partial struct Vector3d
{
  public Vector3d(Point3d point) { }
  public Vector3d(Vector3f vector) { }
  public Vector3d(double x, double y, double z) { }
  public static Vector3d CrossProduct(Vector3d a, Vector3d b) { throw new NotImplementedException(); }
  public void Transform(Transform transformation) { throw new NotImplementedException(); }
  public bool Unitize() { throw new NotImplementedException(); }
  public static double VectorAngle(Vector3d a, Vector3d b) { throw new NotImplementedException(); }
  public bool IsValid { get => throw new NotImplementedException(); }
  public bool IsZero { get => throw new NotImplementedException(); }
  public double Length { get => throw new NotImplementedException(); }
  public double SquareLength { get => throw new NotImplementedException(); }
  public static Vector3d Unset { get => throw new NotImplementedException(); }
  public double X { get => throw new NotImplementedException(); }
  public static Vector3d XAxis { get => throw new NotImplementedException(); }
  public double Y { get => throw new NotImplementedException(); }
  public static Vector3d YAxis { get => throw new NotImplementedException(); }
  public double Z { get => throw new NotImplementedException(); }
  public static Vector3d ZAxis { get => throw new NotImplementedException(); }
  public static Vector3d Zero { get => throw new NotImplementedException(); }
  public static Vector3d operator +(Vector3d vector1, Vector3d vector2) => throw new NotImplementedException();
  public static Vector3d operator /(Vector3d vector, double t) => throw new NotImplementedException();
  public static implicit operator Vector3d(Vector3f vector) => throw new NotImplementedException();
  public static double operator *(Vector3d vector1, Vector3d vector2) => throw new NotImplementedException();
  public static Vector3d operator *(Vector3d vector, double t) => throw new NotImplementedException();
  public static Vector3d operator *(double t, Vector3d vector) => throw new NotImplementedException();
  public static Vector3d operator -(Vector3d vector1, Vector3d vector2) => throw new NotImplementedException();
  public static Vector3d operator -(Vector3d vector) => throw new NotImplementedException();
}
