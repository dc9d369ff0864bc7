// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Collections;

public partial class Point3dList : Rhino.Collections.RhinoList<Rhino.Geometry.Point3d>
{
  public void Transform(Transform xform) { throw new NotImplementedException(); }
  public BoundingBox BoundingBox { get => throw new NotImplementedException(); }
}
