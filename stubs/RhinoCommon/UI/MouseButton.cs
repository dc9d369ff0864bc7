// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.UI;

[Flags]
public enum MouseButton
{
  None = 0,
  Left = 1,
  Right = 2,
  Middle = 4,
}
