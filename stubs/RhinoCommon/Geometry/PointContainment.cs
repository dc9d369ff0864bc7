// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

public enum PointContainment
{
  Unset = 0,
  Inside = 1,
  Outside = 2,
  Coincident = 3,
}
