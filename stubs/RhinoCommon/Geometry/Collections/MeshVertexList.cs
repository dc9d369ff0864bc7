// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry.Collections;

public partial class MeshVertexList : System.Collections.Generic.IEnumerable<Rhino.Geometry.Point3f>
{
  readonly Mesh _m;
  internal MeshVertexList(Mesh mesh) { _m = mesh; }
  public int Add(double x, double y, double z) => Add(new Point3f((float)x, (float)y, (float)z));
  public int Add(Point3d vertex) => Add(vertex.X, vertex.Y, vertex.Z);
  public int Add(Point3f vertex) { _m.V.Add(vertex); _m.Changed(); return _m.V.Count - 1; }
  public void AddVertices(IEnumerable<Point3f> vertices) { _m.V.AddRange(vertices.ToList()); _m.Changed(); }
  public bool CombineIdentical(bool ignoreNormals, bool ignoreAdditional)
  {
    bool normals = !ignoreNormals && _m.N.Count == Count, uv = !ignoreAdditional && _m.TC.Count == Count;
    return _m.Merge(i => (_m.V[i].X, _m.V[i].Y, _m.V[i].Z, normals ? _m.N[i] : default, uv ? _m.TC[i] : default));
  }
  public bool SetVertex(int index, double x, double y, double z)
  {
    if (index < 0 || index >= Count) return false;
    this[index] = new Point3f((float)x, (float)y, (float)z);
    return true;
  }
  public Point3d[] ToPoint3dArray() => _m.V.Select(p => (Point3d)p).ToArray();
  public int Count { get => _m.V.Count; }
  public Point3f this[int index] { get => _m.V[index]; set { _m.V[index] = value; _m.Changed(); } }
  public IEnumerator<Rhino.Geometry.Point3f> GetEnumerator() => _m.V.GetEnumerator();
  System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
