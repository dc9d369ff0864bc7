// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.UI;

public enum MouseButton
{
  Right = 2,
  Middle = 4,
}
