// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino;

public enum UnitSystem
{
  None = 0,
  Unset = 255,
}
