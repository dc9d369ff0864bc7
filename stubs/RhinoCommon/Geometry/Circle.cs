// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

public partial struct Circle
{
  public Circle(Plane plane, double radius) { }
}
