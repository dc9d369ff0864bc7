// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry.Collections;

public partial class SubDVertexList
{
  readonly SubD _subd;
  internal SubDVertexList(SubD subd) { _subd = subd; }
  public int Count { get => _subd.Points.Count; }
}
