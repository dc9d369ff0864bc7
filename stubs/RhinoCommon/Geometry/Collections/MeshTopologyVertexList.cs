// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry.Collections;

public partial class MeshTopologyVertexList
{
  public int[] ConnectedFaces(int topologyVertexIndex) { throw new NotImplementedException(); }
  public int TopologyVertexIndex(int vertexIndex) { throw new NotImplementedException(); }
}
