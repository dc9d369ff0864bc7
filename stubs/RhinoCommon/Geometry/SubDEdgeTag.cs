// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

public enum SubDEdgeTag
{
  Unset = 0,
  Smooth = 1,
  Crease = 2,
}
