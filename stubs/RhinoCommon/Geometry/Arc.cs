// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

public partial struct Arc
{
  public Arc(Point3d startPoint, Point3d pointOnInterior, Point3d endPoint) { }
}
