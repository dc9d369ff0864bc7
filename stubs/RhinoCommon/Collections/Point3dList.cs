// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Collections;

public partial class Point3dList : RhinoList<Point3d>
{
  public Point3dList() { }
  public Point3dList(int initialCapacity) : base(initialCapacity) { }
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

  public int ClosestIndex(Point3d testPoint)
  {
    int best = -1;
    double d = double.MaxValue;
    for (int i = 0; i < Count; i++)
      if (this[i].DistanceToSquared(testPoint) < d) (best, d) = (i, this[i].DistanceToSquared(testPoint));
    return best;
  }
}
