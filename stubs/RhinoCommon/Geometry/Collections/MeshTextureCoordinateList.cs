// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry.Collections;

public partial class MeshTextureCoordinateList
{
  public int Count { get => throw new NotImplementedException(); }
  public Point2f this[int index] { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
}
