// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

public enum PlaneFitResult
{
  Failure = -1,
  Success = 0,
  Inconclusive = 1,
}
