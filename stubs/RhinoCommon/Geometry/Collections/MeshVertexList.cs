// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry.Collections;

public partial class MeshVertexList : System.Collections.Generic.IEnumerable<Rhino.Geometry.Point3f>
{
  public void AddVertices(IEnumerable<Point3f> vertices) { throw new NotImplementedException(); }
  public bool CombineIdentical(bool ignoreNormals, bool ignoreAdditional) { throw new NotImplementedException(); }
  public bool SetVertex(int index, double x, double y, double z) { throw new NotImplementedException(); }
  public Point3d[] ToPoint3dArray() { throw new NotImplementedException(); }
  public int Count { get => throw new NotImplementedException(); }
  public Point3f this[int index] { get => throw new NotImplementedException(); }
  public IEnumerator<Rhino.Geometry.Point3f> GetEnumerator() { throw new NotImplementedException(); }
  System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
