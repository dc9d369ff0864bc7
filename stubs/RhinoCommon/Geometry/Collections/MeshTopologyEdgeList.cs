// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry.Collections;

public partial class MeshTopologyEdgeList
{
  public Line EdgeLine(int topologyEdgeIndex) { throw new NotImplementedException(); }
  public int[] GetConnectedFaces(int topologyEdgeIndex) { throw new NotImplementedException(); }
  public int Count { get => throw new NotImplementedException(); }
}
