// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry.Collections;

public partial class MeshVertexNormalList
{
  readonly Mesh _m;
  internal MeshVertexNormalList(Mesh mesh) { _m = mesh; }
  public int Add(Vector3d normal) => Add(Mesh.Vf(normal));
  public int Add(Vector3f normal) { _m.N.Add(normal); return _m.N.Count - 1; }
  public void Clear() => _m.N.Clear();
  // Each vertex's normal from the faces around it, weighted by their areas.
  public bool ComputeNormals()
  {
    _m.N.Clear();
    _m.N.AddRange(_m.VertexNormals().Select(Mesh.Vf));
    _m.FaceNormals.ComputeFaceNormals();
    return _m.F.Count > 0;
  }
  public int Count { get => _m.N.Count; }
  public Vector3f this[int index] { get => _m.N[index]; set => _m.N[index] = value; }
}
