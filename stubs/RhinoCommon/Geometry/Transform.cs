// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

public partial struct Transform : IEquatable<Transform>
{
  [System.Runtime.CompilerServices.InlineArray(16)]
  struct Cells { double _c; }

  Cells m;

  public Transform(double diagonalValue) { this = default; M00 = M11 = M22 = M33 = diagonalValue; }
  public double this[int row, int column] { get => m[row * 4 + column]; set => m[row * 4 + column] = value; }
  public double M00 { get => m[0]; set => m[0] = value; }
  public double M01 { get => m[1]; set => m[1] = value; }
  public double M02 { get => m[2]; set => m[2] = value; }
  public double M03 { get => m[3]; set => m[3] = value; }
  public double M10 { get => m[4]; set => m[4] = value; }
  public double M11 { get => m[5]; set => m[5] = value; }
  public double M12 { get => m[6]; set => m[6] = value; }
  public double M13 { get => m[7]; set => m[7] = value; }
  public double M20 { get => m[8]; set => m[8] = value; }
  public double M21 { get => m[9]; set => m[9] = value; }
  public double M22 { get => m[10]; set => m[10] = value; }
  public double M23 { get => m[11]; set => m[11] = value; }
  public double M30 { get => m[12]; set => m[12] = value; }
  public double M31 { get => m[13]; set => m[13] = value; }
  public double M32 { get => m[14]; set => m[14] = value; }
  public double M33 { get => m[15]; set => m[15] = value; }
  public static Transform Identity => new(1);
  public bool IsIdentity => Equals(Identity);

  static Transform Affine(Vector3d x, Vector3d y, Vector3d z, Vector3d t)
  {
    var r = Identity;
    r.M00 = x.X; r.M10 = x.Y; r.M20 = x.Z;
    r.M01 = y.X; r.M11 = y.Y; r.M21 = y.Z;
    r.M02 = z.X; r.M12 = z.Y; r.M22 = z.Z;
    r.M03 = t.X; r.M13 = t.Y; r.M23 = t.Z;
    return r;
  }

  static Transform Frame(Plane p) => Affine(p.XAxis, p.YAxis, p.ZAxis, (Vector3d)p.Origin);

  static Transform Inverse(Transform t) => t.TryGetInverse(out var inverse) ? inverse : default;

  static Transform InFrame(Plane plane, Transform t) => Frame(plane) * t * Inverse(Frame(plane));

  public static Transform Translation(Vector3d motion) => Affine(Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis, motion);
  public static Transform Translation(double dx, double dy, double dz) => Translation(new Vector3d(dx, dy, dz));
  public static Transform Scale(Point3d anchor, double scaleFactor) =>
    Affine(Vector3d.XAxis * scaleFactor, Vector3d.YAxis * scaleFactor, Vector3d.ZAxis * scaleFactor, (Vector3d)anchor * (1 - scaleFactor));
  public static Transform Scale(Plane plane, double xScaleFactor, double yScaleFactor, double zScaleFactor) =>
    InFrame(plane, Affine(Vector3d.XAxis * xScaleFactor, Vector3d.YAxis * yScaleFactor, Vector3d.ZAxis * zScaleFactor, Vector3d.Zero));
  public static Transform PlaneToPlane(Plane plane0, Plane plane1) => Frame(plane1) * Inverse(Frame(plane0));
  public static Transform ChangeBasis(Plane plane0, Plane plane1) => Inverse(Frame(plane1)) * Frame(plane0);

  public static Transform Rotation(double angleRadians, Vector3d rotationAxis, Point3d rotationCenter)
  {
    var k = rotationAxis;
    if (!k.Unitize()) return Identity;
    double c = Math.Cos(angleRadians), s = Math.Sin(angleRadians);
    Vector3d Turn(Vector3d v) => v * c + Vector3d.CrossProduct(k, v) * s + k * (k * v * (1 - c));
    var o = (Vector3d)rotationCenter;
    return Affine(Turn(Vector3d.XAxis), Turn(Vector3d.YAxis), Turn(Vector3d.ZAxis), o - Turn(o));
  }

  public bool TryGetInverse(out Transform inverseTransform)
  {
    var a = this;
    inverseTransform = Identity;
    for (int col = 0; col < 4; col++)
    {
      int pivot = col;
      for (int r = col + 1; r < 4; r++)
        if (Math.Abs(a[r, col]) > Math.Abs(a[pivot, col])) pivot = r;
      if (Math.Abs(a[pivot, col]) < 1e-300) { inverseTransform = default; return false; }
      for (int c = 0; c < 4; c++)
      {
        (a[col, c], a[pivot, c]) = (a[pivot, c], a[col, c]);
        (inverseTransform[col, c], inverseTransform[pivot, c]) = (inverseTransform[pivot, c], inverseTransform[col, c]);
      }
      double d = a[col, col];
      for (int c = 0; c < 4; c++) { a[col, c] /= d; inverseTransform[col, c] /= d; }
      for (int r = 0; r < 4; r++)
      {
        double f = a[r, col];
        if (r == col || f == 0) continue;
        for (int c = 0; c < 4; c++) { a[r, c] -= f * a[col, c]; inverseTransform[r, c] -= f * inverseTransform[col, c]; }
      }
    }
    return true;
  }

  public static Transform operator *(Transform a, Transform b)
  {
    var r = new Transform();
    for (int i = 0; i < 4; i++)
      for (int j = 0; j < 4; j++)
        r[i, j] = a[i, 0] * b[0, j] + a[i, 1] * b[1, j] + a[i, 2] * b[2, j] + a[i, 3] * b[3, j];
    return r;
  }

  public bool Equals(Transform other)
  {
    for (int i = 0; i < 16; i++)
      if (m[i] != other.m[i]) return false;
    return true;
  }

  public override bool Equals(object obj) => obj is Transform t && Equals(t);

  public override int GetHashCode()
  {
    int hash = 17;
    for (int i = 0; i < 16; i++) hash = unchecked(hash * 31 + m[i].GetHashCode());
    return hash;
  }
}
