// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

public partial struct Line
{
  public Line(Point3d from, Point3d to) { }
  public Point3d ClosestPoint(Point3d testPoint, bool limitToFiniteSegment) { throw new NotImplementedException(); }
  public Point3d PointAt(double t) { throw new NotImplementedException(); }
  public Vector3d Direction { get => throw new NotImplementedException(); }
  public Point3d From { get => throw new NotImplementedException(); }
  public bool IsValid { get => throw new NotImplementedException(); }
  public double Length { get => throw new NotImplementedException(); }
  public Point3d To { get => throw new NotImplementedException(); }
}
