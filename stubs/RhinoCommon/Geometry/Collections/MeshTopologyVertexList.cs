// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry.Collections;

public partial class MeshTopologyVertexList
{
  readonly Mesh _m;
  internal MeshTopologyVertexList(Mesh mesh) { _m = mesh; }
  public int[] ConnectedFaces(int topologyVertexIndex) => _m.Topology.VertexFaces[topologyVertexIndex].ToArray();
  public int TopologyVertexIndex(int vertexIndex) => vertexIndex >= 0 && vertexIndex < _m.V.Count ? _m.Topology.VertexToTop[vertexIndex] : -1;
}
