// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Collections;

public partial class Point3dList : RhinoList<Point3d>
{
  public Point3dList(IEnumerable<Point3d> collection) : base(collection) { }
  public BoundingBox BoundingBox => new(this);

  public void Transform(Transform xform)
  {
    for (int i = 0; i < Count; i++)
    {
      var p = this[i];
      p.Transform(xform);
      this[i] = p;
    }
  }
}
