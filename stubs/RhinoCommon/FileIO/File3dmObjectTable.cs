// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.FileIO;

public partial class File3dmObjectTable : System.Collections.Generic.IEnumerable<Rhino.FileIO.File3dmObject>
{
  public Guid Add(GeometryBase item, ObjectAttributes attributes) { throw new NotImplementedException(); }
  public Guid AddBrep(Brep brep) { throw new NotImplementedException(); }
  public Guid AddCurve(Curve curve) { throw new NotImplementedException(); }
  public Guid AddSubD(SubD subd) { throw new NotImplementedException(); }
  public int Count { get => throw new NotImplementedException(); }
  public IEnumerator<Rhino.FileIO.File3dmObject> GetEnumerator() { throw new NotImplementedException(); }
  System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
