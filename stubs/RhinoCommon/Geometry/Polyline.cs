// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

public partial class Polyline : Rhino.Collections.Point3dList
{
  public Polyline(IEnumerable<Point3d> collection) { }
  public Point3d ClosestPoint(Point3d testPoint) { throw new NotImplementedException(); }
  public bool IsClosed { get => throw new NotImplementedException(); }
  public double Length { get => throw new NotImplementedException(); }
}
