// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Render;

public enum TextureMappingType
{
  None = 0,
  SurfaceParameters = 1,
  PlaneMapping = 2,
  SphereMapping = 4,
  BoxMapping = 5,
}
