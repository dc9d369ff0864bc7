// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Input;

public enum GetResult
{
  Cancel = 1,
  Nothing = 2,
  Option = 3,
  Point = 8,
  Object = 12,
}
