// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

public partial struct Point3d : IEquatable<Point3d>
{
  public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
  public Point3d(Point3f point) : this(point.X, point.Y, point.Z) { }
  public Point3d(Vector3d vector) : this(vector.X, vector.Y, vector.Z) { }
  public double X { get; set; }
  public double Y { get; set; }
  public double Z { get; set; }
  public static Point3d Origin => new(0, 0, 0);
  public static Point3d Unset => new(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);
  public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y) && RhinoMath.IsValidDouble(Z);
  public double DistanceTo(Point3d other) => (this - other).Length;
  public double DistanceToSquared(Point3d other) => (this - other).SquareLength;

  public void Transform(Transform xform)
  {
    double w = xform.M30 * X + xform.M31 * Y + xform.M32 * Z + xform.M33;
    if (w == 0) w = 1;
    this = new Point3d((xform.M00 * X + xform.M01 * Y + xform.M02 * Z + xform.M03) / w,
      (xform.M10 * X + xform.M11 * Y + xform.M12 * Z + xform.M13) / w,
      (xform.M20 * X + xform.M21 * Y + xform.M22 * Z + xform.M23) / w);
  }

  public bool Equals(Point3d other) => X == other.X && Y == other.Y && Z == other.Z;
  public override bool Equals(object obj) => obj is Point3d p && Equals(p);
  public override int GetHashCode() => HashCode.Combine(X, Y, Z);
  public override string ToString() => FormattableString.Invariant($"{X},{Y},{Z}");
  public static bool operator ==(Point3d a, Point3d b) => a.Equals(b);
  public static bool operator !=(Point3d a, Point3d b) => !a.Equals(b);
  public static Point3d operator +(Point3d point1, Point3d point2) => new(point1.X + point2.X, point1.Y + point2.Y, point1.Z + point2.Z);
  public static Point3d operator +(Point3d point, Vector3d vector) => new(point.X + vector.X, point.Y + vector.Y, point.Z + vector.Z);
  public static Point3d operator -(Point3d point, Vector3d vector) => new(point.X - vector.X, point.Y - vector.Y, point.Z - vector.Z);
  public static Vector3d operator -(Point3d point1, Point3d point2) => new(point1.X - point2.X, point1.Y - point2.Y, point1.Z - point2.Z);
  public static Point3d operator /(Point3d point, double t) => new(point.X / t, point.Y / t, point.Z / t);
  public static explicit operator Vector3d(Point3d point) => new(point);
  public static explicit operator Point3d(Vector3d vector) => new(vector);
  public static implicit operator Point3d(Point3f point) => new(point);
}
