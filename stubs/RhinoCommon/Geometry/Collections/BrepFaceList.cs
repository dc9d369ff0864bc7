// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry.Collections;

public partial class BrepFaceList : System.Collections.Generic.IEnumerable<Rhino.Geometry.BrepFace>
{
  readonly Brep _brep;
  internal readonly List<BrepFace> Items = new();
  internal BrepFaceList(Brep brep) => _brep = brep;
  public bool ShrinkFaces() => _brep.Shrink();
  public int Count { get => Items.Count; }
  public BrepFace this[int index] { get => Items[index]; }
  public IEnumerator<Rhino.Geometry.BrepFace> GetEnumerator() => Items.GetEnumerator();
  System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
