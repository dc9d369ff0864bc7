// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

public partial class MeshPoint
{
  public int FaceIndex { get => throw new NotImplementedException(); }
  public Point3d Point { get => throw new NotImplementedException(); }
  public double[] T { get => throw new NotImplementedException(); }
}
