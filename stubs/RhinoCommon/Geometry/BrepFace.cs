// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

public partial class BrepFace : Rhino.Geometry.Surface
{
  public bool ChangeSurface(int surfaceIndex) { throw new NotImplementedException(); }
  public Surface UnderlyingSurface() { throw new NotImplementedException(); }
}
