// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Display;

public enum PointStyle
{
  ActivePoint = 2,
}
