// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Runtime;

public static partial class HostUtils
{
  public static bool RunningOnOSX => false;
}
