// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.
using System.Text.Json.Nodes;

namespace Rhino.Geometry;

// The control net: its points, its faces, and the edges between them with their tags.
public partial class SubD : Rhino.Geometry.GeometryBase
{
  internal readonly List<Point3d> Points = new();
  internal readonly List<SubDFace> FaceList = new();
  internal readonly List<SubDEdge> EdgeList = new();

  public SubDEdgeList Edges { get => new(this); }
  public SubDFaceList Faces { get => new(this); }
  public SubDVertexList Vertices { get => new(this); }
  /// <summary>
  /// Only checks that every edge has exactly two faces, whereas RhinoCommon's IsSolid also requires
  /// the faces to be consistently oriented.
  /// </summary>
  public bool IsSolid { get => FaceList.Count > 0 && EdgeList.All(e => e.FaceCount == 2); }

  // Adds the faces, each corners without repeats, and the edges they bring; ids count from 1.
  void AddFaces(IEnumerable<int[]> faces)
  {
    var at = EdgeList.ToDictionary(e => (e.A, e.B));
    foreach (var face in faces)
    {
      var c = face.Where((v, k) => v != face[(k + 1) % face.Length]).ToArray();
      if (c.Length < 3) continue;
      FaceList.Add(new SubDFace((uint)FaceList.Count + 1, c));
      for (int k = 0; k < c.Length; k++)
      {
        var key = (Math.Min(c[k], c[(k + 1) % c.Length]), Math.Max(c[k], c[(k + 1) % c.Length]));
        if (!at.TryGetValue(key, out var e)) EdgeList.Add(at[key] = e = new SubDEdge(this, (uint)EdgeList.Count + 1, key.Item1, key.Item2));
        e.FaceCount++;
      }
    }
  }

  public static SubD CreateFromMesh(Mesh mesh)
  {
    if (mesh is null || mesh.Faces.Count == 0) return null;
    var top = mesh.Topology;
    var subd = new SubD();
    subd.Points.AddRange(top.Points);
    subd.AddFaces(mesh.F.Select(f => f.Corners.Select(c => top.VertexToTop[c]).ToArray()));
    subd.UpdateAllTagsAndSectorCoefficients();
    return subd;
  }

  // Edges on the boundary or shared by more than two faces are creases; untagged ones are smooth.
  public uint UpdateAllTagsAndSectorCoefficients()
  {
    uint changed = 0;
    foreach (var e in EdgeList)
    {
      var tag = e.FaceCount != 2 ? SubDEdgeTag.Crease : e.Tag == SubDEdgeTag.Unset ? SubDEdgeTag.Smooth : e.Tag;
      if (tag != e.Tag) { e.Tag = tag; changed++; }
    }
    return changed;
  }

  public Brep ToBrep() => ToBrep(SubDToBrepOptions.Default);
  // A planar face per control face (a fan of triangles for a face that is not flat), joined.
  public Brep ToBrep(SubDToBrepOptions options)
  {
    // The options argument is ignored here. RhinoCommon's ToBrep uses it and returns the smooth
    // subdivision limit surface. This stub instead returns the flat faces of the control net
    // joined into one Brep, or null when they do not join into a single piece.
    double tolerance = 1e-6 * Math.Max(1, ComputeBoundingBox().Diagonal.Length);
    var pieces = new List<Brep>();
    foreach (var face in FaceList)
    {
      var p = face.Corners.Select(i => Points[i]).ToList();
      var normal = Vector3d.Zero;
      for (int k = 0; k < p.Count; k++) normal += Vector3d.CrossProduct((Vector3d)p[k], (Vector3d)p[(k + 1) % p.Count]);
      if (!normal.Unitize()) continue;
      var loops = p.All(q => Math.Abs((q - p[0]) * normal) <= tolerance)
        ? new[] { p }
        : Enumerable.Range(1, p.Count - 2).Select(k => new List<Point3d> { p[0], p[k], p[k + 1] }).ToArray();
      foreach (var loop in loops)
      {
        var breps = Brep.CreatePlanarBreps(new Polyline(loop.Append(loop[0])).ToPolylineCurve(), tolerance);
        if (breps is null) return null;
        pieces.AddRange(breps);
      }
    }
    var joined = Brep.JoinBreps(pieces, tolerance);
    return joined?.Length == 1 ? joined[0] : null;
  }

  // Each control face split into 4^level faces of its own plane: a quad into a grid of quads, a
  // triangle into triangles, a larger face into a fan of triangles first. Points on shared edges
  // are made once, from the edge's lower end, so neighbouring faces share them.
  internal Mesh ToMesh(int level)
  {
    var mesh = new Mesh();
    int n = 1 << level;
    var index = new Dictionary<(int, int, int), int>();
    int Get((int, int, int) key, Func<Point3d> at) => index.TryGetValue(key, out int i) ? i : index[key] = mesh.Vertices.Add(at());
    int OnEdge(int a, int b, int k)
    {
      if (k == 0 || k == n) return Get((k == 0 ? a : b, -1, 0), () => Points[k == 0 ? a : b]);
      if (a > b) (a, b, k) = (b, a, n - k);
      return Get((a, b, k), () => Points[a] + (Points[b] - Points[a]) * ((double)k / n));
    }
    foreach (var face in FaceList)
    {
      var c = face.Corners;
      if (c.Length == 4)
      {
        var g = new int[n + 1, n + 1];
        for (int i = 0; i <= n; i++)
          for (int j = 0; j <= n; j++)
          {
            double s = (double)i / n, t = (double)j / n;
            g[i, j] = j == 0 ? OnEdge(c[0], c[1], i) : i == n ? OnEdge(c[1], c[2], j) : j == n ? OnEdge(c[3], c[2], i) : i == 0 ? OnEdge(c[0], c[3], j)
              : mesh.Vertices.Add(Points[c[0]] + (Points[c[1]] - Points[c[0]]) * (s * (1 - t)) + (Points[c[2]] - Points[c[0]]) * (s * t) + (Points[c[3]] - Points[c[0]]) * ((1 - s) * t));
          }
        for (int i = 0; i < n; i++)
          for (int j = 0; j < n; j++) mesh.Faces.AddFace(g[i, j], g[i + 1, j], g[i + 1, j + 1], g[i, j + 1]);
        continue;
      }
      for (int m = 1; m + 1 < c.Length; m++)
      {
        int a = c[0], b = c[m], d = c[m + 1];
        var g = new int[n + 1, n + 1];
        for (int j = 0; j <= n; j++)
          for (int i = 0; i + j <= n; i++)
            g[i, j] = j == 0 ? OnEdge(a, b, i) : i == 0 ? OnEdge(a, d, j) : i + j == n ? OnEdge(b, d, j)
              : mesh.Vertices.Add(Points[a] + (Points[b] - Points[a]) * ((double)i / n) + (Points[d] - Points[a]) * ((double)j / n));
        for (int j = 0; j < n; j++)
          for (int i = 0; i + j < n; i++)
          {
            mesh.Faces.AddFace(g[i, j], g[i + 1, j], g[i, j + 1]);
            if (i + j < n - 1) mesh.Faces.AddFace(g[i + 1, j], g[i + 1, j + 1], g[i, j + 1]);
          }
      }
    }
    mesh.Normals.ComputeNormals();
    return mesh;
  }

  public override GeometryBase Duplicate()
  {
    var copy = new SubD();
    copy.Points.AddRange(Points);
    copy.AddFaces(FaceList.Select(f => f.Corners));
    for (int i = 0; i < EdgeList.Count; i++) copy.EdgeList[i].Tag = EdgeList[i].Tag;
    return copy;
  }
  internal override BoundingBox ComputeBoundingBox() => new(Points);
  internal override bool ApplyTransform(Transform xform)
  {
    for (int i = 0; i < Points.Count; i++) { var p = Points[i]; p.Transform(xform); Points[i] = p; }
    return true;
  }
  internal override bool CheckValid() => FaceList.Count > 0 && FaceList.All(f => f.Corners.All(i => i >= 0 && i < Points.Count));

  internal override JsonObject ToJsonNode() => new()
  {
    ["type"] = "SubD",
    ["vertices"] = JsonPoints(Points),
    ["faces"] = new JsonArray(FaceList.Select(f => (JsonNode)Mesh.Ints(f.Corners)).ToArray()),
    ["creases"] = new JsonArray(EdgeList.Where(e => e.Tag == SubDEdgeTag.Crease).Select(e => (JsonNode)Mesh.Ints(new[] { e.A, e.B })).ToArray()),
  };
  internal static new SubD FromJsonNode(JsonObject node)
  {
    var subd = new SubD();
    subd.Points.AddRange(PointsFromJson(node["vertices"]));
    subd.AddFaces(node["faces"].AsArray().Select(f => f.AsArray().Select(i => (int)i).ToArray()));
    foreach (var c in node["creases"]?.AsArray() ?? new JsonArray())
    {
      int a = (int)c[0], b = (int)c[1];
      var edge = subd.EdgeList.FirstOrDefault(e => e.A == Math.Min(a, b) && e.B == Math.Max(a, b));
      if (edge is not null) edge.Tag = SubDEdgeTag.Crease;
    }
    subd.UpdateAllTagsAndSectorCoefficients();
    return subd;
  }
}
