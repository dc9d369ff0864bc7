// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

public partial struct Sphere
{
  public Sphere(Point3d center, double radius) { }
  public BoundingBox BoundingBox { get => throw new NotImplementedException(); }
  public Point3d Center { get => throw new NotImplementedException(); }
  public Point3d NorthPole { get => throw new NotImplementedException(); }
  public double Radius { get => throw new NotImplementedException(); }
  public static Sphere Unset { get => throw new NotImplementedException(); }
}
