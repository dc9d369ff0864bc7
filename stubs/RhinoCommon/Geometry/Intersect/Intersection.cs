// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry.Intersect;

public static partial class Intersection
{
  public static Point3d[] MeshLine(Mesh mesh, Line line, out int[] faceIds) { throw new NotImplementedException(); }
}
