// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Display;

public enum DefinedViewportProjection
{
  Top = 1,
  Perspective = 7,
}
