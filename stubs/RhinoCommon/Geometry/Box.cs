// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

public partial struct Box
{
  public Box(Plane basePlane, Interval xSize, Interval ySize, Interval zSize) { Plane = basePlane; X = xSize; Y = ySize; Z = zSize; }
  public Box(BoundingBox bbox) : this(Plane.WorldXY, new Interval(bbox.Min.X, bbox.Max.X), new Interval(bbox.Min.Y, bbox.Max.Y), new Interval(bbox.Min.Z, bbox.Max.Z)) { }
  public Plane Plane { get; set; }
  public Interval X { get; set; }
  public Interval Y { get; set; }
  public Interval Z { get; set; }
  public bool IsValid => Plane.IsValid && X.IsIncreasing && Y.IsIncreasing && Z.IsIncreasing;
  public Point3d Center => Plane.PointAt(X.Mid, Y.Mid, Z.Mid);
  public double Volume => Math.Abs(X.Length * Y.Length * Z.Length);
  public Point3d PointAt(double x, double y, double z) => Plane.PointAt(X.ParameterAt(x), Y.ParameterAt(y), Z.ParameterAt(z));

  public Point3d[] GetCorners() => new[]
  {
    Plane.PointAt(X.T0, Y.T0, Z.T0), Plane.PointAt(X.T1, Y.T0, Z.T0), Plane.PointAt(X.T1, Y.T1, Z.T0), Plane.PointAt(X.T0, Y.T1, Z.T0),
    Plane.PointAt(X.T0, Y.T0, Z.T1), Plane.PointAt(X.T1, Y.T0, Z.T1), Plane.PointAt(X.T1, Y.T1, Z.T1), Plane.PointAt(X.T0, Y.T1, Z.T1),
  };

  public BoundingBox BoundingBox => new(GetCorners());
}
