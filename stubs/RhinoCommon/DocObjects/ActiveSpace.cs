// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.DocObjects;

public enum ActiveSpace
{
  ModelSpace = 1,
}
