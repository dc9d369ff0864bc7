// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry.Collections;

public partial class SubDEdgeList : System.Collections.Generic.IEnumerable<Rhino.Geometry.SubDEdge>
{
  public SubDEdge Find(int id) { throw new NotImplementedException(); }
  public IEnumerator<Rhino.Geometry.SubDEdge> GetEnumerator() { throw new NotImplementedException(); }
  System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
