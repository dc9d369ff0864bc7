// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry.Collections;

public partial class SubDFaceList : System.Collections.Generic.IEnumerable<Rhino.Geometry.SubDFace>
{
  readonly SubD _subd;
  internal SubDFaceList(SubD subd) { _subd = subd; }
  public int Count { get => _subd.FaceList.Count; }
  public IEnumerator<Rhino.Geometry.SubDFace> GetEnumerator() => _subd.FaceList.GetEnumerator();
  System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
