// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry.Collections;

public partial class MeshFaceNormalList
{
  readonly Mesh _m;
  internal MeshFaceNormalList(Mesh mesh) { _m = mesh; }
  public void Clear() => _m.FN.Clear();
  public bool ComputeFaceNormals()
  {
    _m.FN.Clear();
    foreach (var f in _m.F) { var n = _m.AreaNormal(f); n.Unitize(); _m.FN.Add(Mesh.Vf(n)); }
    return _m.F.Count > 0;
  }
  public int Count { get => _m.FN.Count; }
  public Vector3f this[int index] { get => _m.FN[index]; set => _m.FN[index] = value; }
}
