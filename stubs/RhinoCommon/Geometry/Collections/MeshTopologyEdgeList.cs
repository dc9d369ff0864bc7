// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry.Collections;

public partial class MeshTopologyEdgeList
{
  readonly Mesh _m;
  internal MeshTopologyEdgeList(Mesh mesh) { _m = mesh; }
  public Line EdgeLine(int topologyEdgeIndex)
  {
    var t = _m.Topology;
    return new(t.Points[t.Edges[topologyEdgeIndex].A], t.Points[t.Edges[topologyEdgeIndex].B]);
  }
  public int[] GetConnectedFaces(int topologyEdgeIndex) => _m.Topology.EdgeFaces[topologyEdgeIndex].ToArray();
  public int Count { get => _m.Topology.Edges.Count; }
}
