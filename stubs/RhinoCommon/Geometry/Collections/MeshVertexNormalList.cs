// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry.Collections;

public partial class MeshVertexNormalList
{
  public void Clear() { throw new NotImplementedException(); }
  public bool ComputeNormals() { throw new NotImplementedException(); }
  public int Count { get => throw new NotImplementedException(); }
  public Vector3f this[int index] { get => throw new NotImplementedException(); }
}
