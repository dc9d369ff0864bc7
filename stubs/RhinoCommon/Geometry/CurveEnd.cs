// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

public enum CurveEnd
{
  Start = 1,
  End = 2,
  Both = 3,
}
