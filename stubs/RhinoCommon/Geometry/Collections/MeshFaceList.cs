// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry.Collections;

public partial class MeshFaceList
{
  readonly Mesh _m;
  internal MeshFaceList(Mesh mesh) { _m = mesh; }
  public int AddFace(int vertex1, int vertex2, int vertex3) => AddFace(new MeshFace(vertex1, vertex2, vertex3));
  public int AddFace(int vertex1, int vertex2, int vertex3, int vertex4) => AddFace(new MeshFace(vertex1, vertex2, vertex3, vertex4));
  public int AddFace(MeshFace face) { _m.F.Add(face); _m.Changed(); return _m.F.Count - 1; }
  public int[] AdjacentFaces(int faceIndex)
  {
    var top = _m.Topology;
    return top.FaceEdges[faceIndex].SelectMany(e => top.EdgeFaces[e]).Where(f => f != faceIndex).Distinct().ToArray();
  }
  /// <summary>
  /// This stub always splits each quad along its A–C diagonal into (A, B, C) and (A, C, D), whereas
  /// RhinoCommon splits quads along the shorter diagonal.
  /// </summary>
  public bool ConvertQuadsToTriangles()
  {
    bool normals = _m.FN.Count == Count;
    var faces = new List<MeshFace>();
    var faceNormals = new List<Vector3f>();
    for (int i = 0; i < Count; i++)
    {
      var f = _m.F[i];
      faces.Add(new MeshFace(f.A, f.B, f.C));
      if (f.IsQuad) faces.Add(new MeshFace(f.A, f.C, f.D));
      if (normals) faceNormals.AddRange(Enumerable.Repeat(_m.FN[i], f.IsQuad ? 2 : 1));
    }
    bool changed = faces.Count > Count;
    _m.F.Clear(); _m.F.AddRange(faces);
    _m.FN.Clear(); _m.FN.AddRange(faceNormals);
    _m.Changed();
    return changed;
  }
  // Moves the faces into a mesh of their own, with the vertices they use.
  public Mesh ExtractFaces(IEnumerable<int> faceIndices)
  {
    var pick = faceIndices.Where(f => f >= 0 && f < Count).Distinct().ToList();
    var part = new Mesh();
    var map = new Dictionary<int, int>();
    bool normals = _m.N.Count == _m.V.Count, uv = _m.TC.Count == _m.V.Count, faceNormals = _m.FN.Count == Count;
    int Use(int v)
    {
      if (map.TryGetValue(v, out int i)) return i;
      if (normals) part.N.Add(_m.N[v]);
      if (uv) part.TC.Add(_m.TC[v]);
      return map[v] = part.Vertices.Add(_m.V[v]);
    }
    foreach (int f in pick)
    {
      var x = _m.F[f];
      part.F.Add(new MeshFace(Use(x.A), Use(x.B), Use(x.C), Use(x.D)));
      if (faceNormals) part.FN.Add(_m.FN[f]);
    }
    var gone = pick.ToHashSet();
    var keep = Enumerable.Range(0, Count).Where(f => !gone.Contains(f)).ToList();
    var rest = keep.Select(f => _m.F[f]).ToList();
    var restNormals = faceNormals ? keep.Select(f => _m.FN[f]).ToList() : new List<Vector3f>();
    _m.F.Clear(); _m.F.AddRange(rest);
    _m.FN.Clear(); _m.FN.AddRange(restNormals);
    _m.Changed();
    return part;
  }
  public Point3d GetFaceCenter(int faceIndex)
  {
    var c = _m.F[faceIndex].Corners;
    var sum = Point3d.Origin;
    foreach (int i in c) sum += _m.P(i);
    return sum / c.Length;
  }
  public int Count { get => _m.F.Count; }
  public MeshFace this[int index] { get => _m.F[index]; set { _m.F[index] = value; _m.Changed(); } }
}
