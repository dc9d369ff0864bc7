// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

public partial struct Vector3d : IEquatable<Vector3d>
{
  public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
  public Vector3d(Point3d point) : this(point.X, point.Y, point.Z) { }
  public Vector3d(Vector3f vector) : this(vector.X, vector.Y, vector.Z) { }
  public double X { get; set; }
  public double Y { get; set; }
  public double Z { get; set; }
  public static Vector3d Zero => new(0, 0, 0);
  public static Vector3d XAxis => new(1, 0, 0);
  public static Vector3d YAxis => new(0, 1, 0);
  public static Vector3d ZAxis => new(0, 0, 1);
  public static Vector3d Unset => new(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);
  public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y) && RhinoMath.IsValidDouble(Z);
  public bool IsZero => X == 0 && Y == 0 && Z == 0;
  public double SquareLength => X * X + Y * Y + Z * Z;
  public double Length => Math.Sqrt(SquareLength);

  public bool Unitize()
  {
    double length = Length;
    if (!IsValid || length == 0 || double.IsInfinity(length)) return false;
    this /= length;
    return true;
  }

  public void Transform(Transform transformation)
  {
    var t = transformation;
    this = new Vector3d(t.M00 * X + t.M01 * Y + t.M02 * Z, t.M10 * X + t.M11 * Y + t.M12 * Z, t.M20 * X + t.M21 * Y + t.M22 * Z);
  }

  public static Vector3d CrossProduct(Vector3d a, Vector3d b) => new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

  public static double VectorAngle(Vector3d a, Vector3d b)
  {
    if (!a.Unitize() || !b.Unitize()) return RhinoMath.UnsetValue;
    return Math.Atan2(CrossProduct(a, b).Length, a * b);
  }

  public bool Equals(Vector3d other) => X == other.X && Y == other.Y && Z == other.Z;
  public override bool Equals(object obj) => obj is Vector3d v && Equals(v);
  public override int GetHashCode() => HashCode.Combine(X, Y, Z);
  public override string ToString() => FormattableString.Invariant($"{X},{Y},{Z}");
  public static bool operator ==(Vector3d a, Vector3d b) => a.Equals(b);
  public static bool operator !=(Vector3d a, Vector3d b) => !a.Equals(b);
  public static Vector3d operator +(Vector3d vector1, Vector3d vector2) => new(vector1.X + vector2.X, vector1.Y + vector2.Y, vector1.Z + vector2.Z);
  public static Vector3d operator -(Vector3d vector1, Vector3d vector2) => new(vector1.X - vector2.X, vector1.Y - vector2.Y, vector1.Z - vector2.Z);
  public static Vector3d operator -(Vector3d vector) => new(-vector.X, -vector.Y, -vector.Z);
  public static double operator *(Vector3d vector1, Vector3d vector2) => vector1.X * vector2.X + vector1.Y * vector2.Y + vector1.Z * vector2.Z;
  public static Vector3d operator *(Vector3d vector, double t) => new(vector.X * t, vector.Y * t, vector.Z * t);
  public static Vector3d operator *(double t, Vector3d vector) => vector * t;
  public static Vector3d operator /(Vector3d vector, double t) => new(vector.X / t, vector.Y / t, vector.Z / t);
  public static implicit operator Vector3d(Vector3f vector) => new(vector);
}
