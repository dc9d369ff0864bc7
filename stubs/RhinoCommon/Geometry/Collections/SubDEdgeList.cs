// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry.Collections;

public partial class SubDEdgeList : System.Collections.Generic.IEnumerable<Rhino.Geometry.SubDEdge>
{
  readonly SubD _subd;
  internal SubDEdgeList(SubD subd) { _subd = subd; }
  public SubDEdge Find(int id) => _subd.EdgeList.FirstOrDefault(e => e.Id == id);
  public IEnumerator<Rhino.Geometry.SubDEdge> GetEnumerator() => _subd.EdgeList.GetEnumerator();
  System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
