// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.
using System.Globalization;
using System.Text.Json.Nodes;

namespace Rhino.Geometry;

public partial class Mesh : Rhino.Geometry.GeometryBase
{
  internal readonly List<Point3f> V = new();
  internal readonly List<MeshFace> F = new();
  internal readonly List<Vector3f> N = new(), FN = new();
  internal readonly List<Point2f> TC = new();
  MeshVertexList _vertices;
  MeshFaceList _faces;
  MeshVertexNormalList _normals;
  MeshFaceNormalList _faceNormals;
  MeshTextureCoordinateList _uv;
  MeshTopology _topology;
  MeshFaceTree _tree;

  public MeshVertexList Vertices { get => _vertices ??= new(this); }
  public MeshFaceList Faces { get => _faces ??= new(this); }
  public MeshVertexNormalList Normals { get => _normals ??= new(this); }
  public MeshFaceNormalList FaceNormals { get => _faceNormals ??= new(this); }
  public MeshTextureCoordinateList TextureCoordinates { get => _uv ??= new(this); }
  public MeshTopologyVertexList TopologyVertices { get => new(this); }
  public MeshTopologyEdgeList TopologyEdges { get => new(this); }
  internal MeshTopology Topology { get => _topology ??= new(this); }
  internal override void Changed() { _topology = null; _tree = null; }

  internal Point3d P(int i) => V[i];
  internal static Point3f Pf(Point3d p) => new((float)p.X, (float)p.Y, (float)p.Z);
  internal static Vector3f Vf(Vector3d v) => new((float)v.X, (float)v.Y, (float)v.Z);
  // The face's normal, its length twice the face's area.
  internal Vector3d AreaNormal(MeshFace f) => f.IsQuad
    ? Vector3d.CrossProduct(P(f.C) - P(f.A), P(f.D) - P(f.B))
    : Vector3d.CrossProduct(P(f.B) - P(f.A), P(f.C) - P(f.A));
  internal Vector3d[] VertexNormals()
  {
    var n = new Vector3d[V.Count];
    foreach (var f in F)
    {
      var a = AreaNormal(f);
      foreach (var c in f.Corners) n[c] += a;
    }
    for (int i = 0; i < n.Length; i++) n[i].Unitize();
    return n;
  }
  bool HasNormals => N.Count == V.Count && V.Count > 0;
  bool HasUv => TC.Count == V.Count && V.Count > 0;

  public Mesh DuplicateMesh()
  {
    var m = new Mesh();
    m.V.AddRange(V); m.F.AddRange(F); m.N.AddRange(N); m.FN.AddRange(FN); m.TC.AddRange(TC);
    return m;
  }
  public override GeometryBase Duplicate() => DuplicateMesh();
  internal override BoundingBox ComputeBoundingBox() => new(V.Select(p => (Point3d)p));
  internal override bool ApplyTransform(Transform xform)
  {
    for (int i = 0; i < V.Count; i++) { var p = P(i); p.Transform(xform); V[i] = Pf(p); }
    for (int i = 0; i < N.Count; i++) { Vector3d n = N[i]; n.Transform(xform); n.Unitize(); N[i] = Vf(n); }
    if (FN.Count > 0) FaceNormals.ComputeFaceNormals();
    return true;
  }
  internal override bool CheckValid() =>
    F.Count > 0 && F.All(f => f.Corners.All(c => c >= 0 && c < V.Count)) && (N.Count == 0 || HasNormals);

  public void Append(Mesh other)
  {
    if (other is null) return;
    int n0 = V.Count;
    bool normals = (n0 == 0 || HasNormals) && other.HasNormals, uv = (n0 == 0 || HasUv) && other.HasUv;
    bool faceNormals = FN.Count == F.Count && other.FN.Count == other.F.Count;
    V.AddRange(other.V);
    F.AddRange(other.F.Select(f => new MeshFace(f.A + n0, f.B + n0, f.C + n0, f.D + n0)));
    if (normals) N.AddRange(other.N); else N.Clear();
    if (uv) TC.AddRange(other.TC); else TC.Clear();
    if (faceNormals) FN.AddRange(other.FN); else FN.Clear();
    Changed();
  }

  // Renumbers the vertices: old vertex i becomes map[i] (-1 drops it); new numbers follow first use.
  internal void Remap(int[] map)
  {
    int n = map.Length == 0 ? 0 : map.Max() + 1;
    bool normals = HasNormals, uv = HasUv;
    var v = new Point3f[n]; var nn = new Vector3f[n]; var t = new Point2f[n]; var seen = new bool[n];
    for (int i = 0; i < map.Length; i++)
    {
      int j = map[i];
      if (j < 0 || seen[j]) continue;
      seen[j] = true; v[j] = V[i];
      if (normals) nn[j] = N[i];
      if (uv) t[j] = TC[i];
    }
    V.Clear(); V.AddRange(v);
    N.Clear(); if (normals) N.AddRange(nn);
    TC.Clear(); if (uv) TC.AddRange(t);
    for (int f = 0; f < F.Count; f++) F[f] = F[f].Map(map);
    Changed();
  }
  // Gives each vertex the number of the first earlier vertex with the same key, or a new one.
  internal bool Merge<TKey>(Func<int, TKey> key)
  {
    var first = new Dictionary<TKey, int>();
    var map = new int[V.Count];
    for (int i = 0; i < V.Count; i++)
    {
      var k = key(i);
      if (!first.TryGetValue(k, out map[i])) first[k] = map[i] = first.Count;
    }
    if (first.Count == V.Count) return false;
    Remap(map);
    return true;
  }

  public bool Compact()
  {
    var keep = Enumerable.Range(0, F.Count).Where(f => F[f].Corners.All(c => c >= 0 && c < V.Count)).ToList();
    if (keep.Count < F.Count)
    {
      bool faceNormals = FN.Count == F.Count;
      var faces = keep.Select(f => F[f]).ToList();
      var normals = faceNormals ? keep.Select(f => FN[f]).ToList() : new List<Vector3f>();
      F.Clear(); F.AddRange(faces); FN.Clear(); FN.AddRange(normals);
    }
    var map = Enumerable.Repeat(-1, V.Count).ToArray();
    int n = 0;
    foreach (var f in F) foreach (var c in f.Corners) if (map[c] < 0) map[c] = n++;
    // Unused vertices are numbered last, then dropped.
    if (n < V.Count || keep.Count < F.Count) Remap(map);
    return true;
  }

  public void Weld(double angleToleranceRadians)
  {
    var normals = HasNormals ? N.Select(n => (Vector3d)n).ToArray() : VertexNormals();
    double cos = Math.Cos(Math.Min(Math.PI, angleToleranceRadians)) - 1e-12;
    var top = Topology;
    var groups = new Dictionary<int, List<(int index, Vector3d normal)>>();
    var map = new int[V.Count];
    int count = 0;
    for (int i = 0; i < V.Count; i++)
    {
      if (!groups.TryGetValue(top.VertexToTop[i], out var group)) groups[top.VertexToTop[i]] = group = new();
      var n = normals[i];
      var match = group.FindIndex(g => g.normal.IsZero || n.IsZero || g.normal * n >= cos);
      if (match >= 0) map[i] = group[match].index;
      else { map[i] = count++; group.Add((map[i], n)); }
    }
    bool hadNormals = HasNormals;
    if (count < V.Count) Remap(map);
    if (hadNormals) Normals.ComputeNormals();
  }

  public int UnifyNormals()
  {
    var top = Topology;
    int flipped = 0;
    var done = new bool[F.Count];
    var queue = new Queue<int>();
    for (int s = 0; s < F.Count; s++)
    {
      if (done[s]) continue;
      done[s] = true; queue.Enqueue(s);
      while (queue.Count > 0)
      {
        int f = queue.Dequeue();
        foreach (var (a, b) in top.Sides(F[f]))
        {
          if (!top.EdgeIndex.TryGetValue(MeshTopology.Pair(a, b), out int e)) continue;
          foreach (int g in top.EdgeFaces[e])
          {
            if (done[g]) continue;
            done[g] = true; queue.Enqueue(g);
            // Neighbours run along a shared edge in opposite directions.
            if (top.Sides(F[g]).Contains((a, b))) { F[g] = F[g].Flipped; flipped++; }
          }
        }
      }
    }
    if (flipped > 0)
    {
      Changed();
      if (FN.Count > 0) FaceNormals.ComputeFaceNormals();
      if (N.Count > 0) Normals.ComputeNormals();
    }
    return flipped;
  }

  public Polyline[] GetNakedEdges()
  {
    var top = Topology;
    var at = new Dictionary<int, List<int>>();
    int total = 0;
    for (int e = 0; e < top.Edges.Count; e++)
    {
      if (top.EdgeFaces[e].Count != 1) continue;
      total++;
      foreach (int v in new[] { top.Edges[e].A, top.Edges[e].B })
        (at.TryGetValue(v, out var list) ? list : at[v] = new()).Add(e);
    }
    if (total == 0) return null;
    var used = new HashSet<int>();
    var loops = new List<Polyline>();
    // Open runs start at their ends; what is left are closed loops.
    foreach (int start in at.Keys.OrderBy(v => at[v].Count % 2 == 1 ? 0 : 1).ToList())
    {
      while (at[start].Any(e => !used.Contains(e)))
      {
        var points = new List<Point3d> { top.Points[start] };
        int v = start;
        while (at[v].FirstOrDefault(e => !used.Contains(e), -1) is int e && e >= 0)
        {
          used.Add(e);
          v = top.Edges[e].A == v ? top.Edges[e].B : top.Edges[e].A;
          points.Add(top.Points[v]);
          if (v == start) break;
        }
        loops.Add(new Polyline(points));
      }
    }
    return loops.ToArray();
  }

  public bool IsClosed { get => F.Count > 0 && Topology.EdgeFaces.All(f => f.Count >= 2); }

  public MeshPoint ClosestMeshPoint(Point3d testPoint, double maximumDistance) =>
    F.Count == 0 ? null : (_tree ??= new(this)).Closest(testPoint, maximumDistance);
  public Point3d ClosestPoint(Point3d testPoint) => ClosestMeshPoint(testPoint, 0)?.Point ?? Point3d.Unset;
  public int ClosestPoint(Point3d testPoint, out Point3d pointOnMesh, out Vector3d normalAtPoint, double maximumDistance)
  {
    var mp = ClosestMeshPoint(testPoint, maximumDistance);
    pointOnMesh = mp?.Point ?? Point3d.Unset;
    normalAtPoint = mp is null ? Vector3d.Unset : NormalAt(mp);
    return mp?.FaceIndex ?? -1;
  }
  public Point3d PointAt(MeshPoint meshPoint)
  {
    var f = F[meshPoint.FaceIndex];
    var c = new[] { f.A, f.B, f.C, f.D };
    double x = 0, y = 0, z = 0;
    for (int i = 0; i < 4; i++)
    {
      var p = V[c[i]]; double t = meshPoint.T[i];
      x += t * p.X; y += t * p.Y; z += t * p.Z;
    }
    return new Point3d(x, y, z);
  }
  public Vector3d NormalAt(MeshPoint meshPoint)
  {
    var f = F[meshPoint.FaceIndex];
    var n = Vector3d.Zero;
    if (HasNormals)
    {
      var c = new[] { f.A, f.B, f.C, f.D };
      for (int i = 0; i < 4; i++) n += (Vector3d)N[c[i]] * meshPoint.T[i];
    }
    if (!n.Unitize()) { n = AreaNormal(f); n.Unitize(); }
    return n;
  }

  public static Mesh CreateFromBox(Box box, int xCount, int yCount, int zCount)
  {
    if (!box.IsValid || xCount < 1 || yCount < 1 || zCount < 1) return null;
    var counts = new[] { xCount, yCount, zCount };
    var sizes = new[] { box.X, box.Y, box.Z };
    var axes = new[] { box.Plane.XAxis, box.Plane.YAxis, box.Plane.ZAxis };
    var mesh = new Mesh();
    var index = new Dictionary<(int, int, int), int>();
    int Vertex(int[] g)
    {
      if (index.TryGetValue((g[0], g[1], g[2]), out int i)) return i;
      var p = box.Plane.Origin;
      for (int k = 0; k < 3; k++) p += axes[k] * sizes[k].ParameterAt((double)g[k] / counts[k]);
      return index[(g[0], g[1], g[2])] = mesh.Vertices.Add(p);
    }
    // Each side is a grid in its two other directions (u, v), wound to face out.
    for (int a = 0; a < 3; a++)
      for (int side = 0; side < 2; side++)
      {
        int u = (a + 1) % 3, v = (a + 2) % 3;
        for (int i = 0; i < counts[u]; i++)
          for (int j = 0; j < counts[v]; j++)
          {
            var q = new int[4];
            var corners = new[] { (i, j), (i + 1, j), (i + 1, j + 1), (i, j + 1) };
            for (int k = 0; k < 4; k++)
            {
              var g = new int[3];
              g[a] = side * counts[a]; g[u] = corners[k].Item1; g[v] = corners[k].Item2;
              q[side == 1 ? k : 3 - k] = Vertex(g);
            }
            mesh.Faces.AddFace(q[0], q[1], q[2], q[3]);
          }
      }
    mesh.Normals.ComputeNormals();
    return mesh;
  }

  public static Mesh CreateFromSubD(SubD subd, int displayDensity) => subd?.ToMesh(Math.Max(0, displayDensity));

  /// <summary>
  /// The lazy argument is ignored: texture coordinates are always computed at once here, where
  /// RhinoCommon can defer them until they are needed.
  /// </summary>
  public void SetTextureCoordinates(TextureMapping tm, Transform xf, bool lazy)
  {
    var uvw = tm?.Evaluate(this, xf);
    if (uvw is null) return;
    TC.Clear();
    foreach (var p in uvw) { var q = p; q.Transform(tm.UvwTransform); TC.Add(new Point2f((float)q.X, (float)q.Y)); }
  }

  internal static double Num(float f) => double.Parse(f.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
  internal static JsonArray Ints(IEnumerable<int> values) => new(values.Select(i => (JsonNode)i).ToArray());
  internal override JsonObject ToJsonNode()
  {
    var node = new JsonObject
    {
      ["type"] = "Mesh",
      ["vertices"] = new JsonArray(V.Select(p => (JsonNode)new JsonArray(Num(p.X), Num(p.Y), Num(p.Z))).ToArray()),
      ["faces"] = new JsonArray(F.Select(f => (JsonNode)Ints(f.Corners)).ToArray()),
    };
    if (HasUv) node["uv"] = new JsonArray(TC.Select(t => (JsonNode)new JsonArray(Num(t.X), Num(t.Y))).ToArray());
    if (HasNormals) node["normals"] = new JsonArray(N.Select(n => (JsonNode)new JsonArray(Num(n.X), Num(n.Y), Num(n.Z))).ToArray());
    return node;
  }
  internal static new Mesh FromJsonNode(JsonObject node)
  {
    var m = new Mesh();
    foreach (var p in PointsFromJson(node["vertices"])) m.Vertices.Add(p);
    foreach (var f in node["faces"].AsArray())
    {
      var c = f.AsArray().Select(i => (int)i).ToArray();
      m.Faces.AddFace(new MeshFace(c[0], c[1], c[2], c[^1]));
    }
    foreach (var t in node["uv"]?.AsArray() ?? new JsonArray()) m.TextureCoordinates.Add((double)t[0], (double)t[1]);
    foreach (var n in node["normals"]?.AsArray() ?? new JsonArray()) m.Normals.Add((Vector3d)PointFromJson(n));
    return m;
  }
}
