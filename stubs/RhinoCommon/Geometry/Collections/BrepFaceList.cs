// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry.Collections;

public partial class BrepFaceList : System.Collections.Generic.IEnumerable<Rhino.Geometry.BrepFace>
{
  public bool ShrinkFaces() { throw new NotImplementedException(); }
  public int Count { get => throw new NotImplementedException(); }
  public BrepFace this[int index] { get => throw new NotImplementedException(); }
  public IEnumerator<Rhino.Geometry.BrepFace> GetEnumerator() { throw new NotImplementedException(); }
  System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
