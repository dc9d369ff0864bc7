// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

public partial struct Circle
{
  public NurbsCurve ToNurbsCurve() { throw new NotImplementedException(); }
}
