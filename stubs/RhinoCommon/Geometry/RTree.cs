// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

public partial class RTree
{
  public RTree() { }
  public bool Insert(Point3d point, int elementId) { throw new NotImplementedException(); }
  public bool Search(BoundingBox box, EventHandler<RTreeEventArgs> callback) { throw new NotImplementedException(); }
}
