// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry.Collections;

public partial class SubDFaceList : System.Collections.Generic.IEnumerable<Rhino.Geometry.SubDFace>
{
  public int Count { get => throw new NotImplementedException(); }
  public IEnumerator<Rhino.Geometry.SubDFace> GetEnumerator() { throw new NotImplementedException(); }
  System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
