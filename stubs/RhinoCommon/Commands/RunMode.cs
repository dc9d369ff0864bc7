// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Commands;

public enum RunMode
{
  Interactive = 0,
}
