// Stand-in for RhinoCommon (the CAD program's API): a mesh's vertices grouped by position, and its edges.

namespace Rhino.Geometry;

internal sealed class MeshTopology
{
  internal readonly int[] VertexToTop;
  internal readonly List<Point3d> Points = new();
  internal readonly List<List<int>> TopVertices = new(), VertexFaces = new(), EdgeFaces = new();
  internal readonly List<(int A, int B)> Edges = new();
  internal readonly Dictionary<(int, int), int> EdgeIndex = new();
  internal readonly int[][] FaceEdges;

  internal MeshTopology(Mesh m)
  {
    var at = new Dictionary<(float, float, float), int>();
    VertexToTop = new int[m.V.Count];
    for (int i = 0; i < m.V.Count; i++)
    {
      if (!at.TryGetValue(Mesh.Key(m.V[i]), out int t))
      {
        at[Mesh.Key(m.V[i])] = t = Points.Count;
        Points.Add(m.V[i]); TopVertices.Add(new()); VertexFaces.Add(new());
      }
      VertexToTop[i] = t;
      TopVertices[t].Add(i);
    }
    FaceEdges = new int[m.F.Count][];
    for (int f = 0; f < m.F.Count; f++)
    {
      foreach (var t in m.F[f].Corners.Select(c => VertexToTop[c]).Distinct()) VertexFaces[t].Add(f);
      var edges = new List<int>();
      foreach (var (a, b) in Sides(m.F[f]))
      {
        var key = Pair(a, b);
        if (!EdgeIndex.TryGetValue(key, out int e))
        {
          EdgeIndex[key] = e = Edges.Count;
          Edges.Add(key); EdgeFaces.Add(new());
        }
        if (!EdgeFaces[e].Contains(f)) EdgeFaces[e].Add(f);
        edges.Add(e);
      }
      FaceEdges[f] = edges.ToArray();
    }
  }

  internal static (int, int) Pair(int a, int b) => a < b ? (a, b) : (b, a);
  // The face's sides as runs between topology vertices, in its winding.
  internal IEnumerable<(int, int)> Sides(MeshFace f)
  {
    var c = f.Corners;
    for (int k = 0; k < c.Length; k++)
    {
      int a = VertexToTop[c[k]], b = VertexToTop[c[(k + 1) % c.Length]];
      if (a != b) yield return (a, b);
    }
  }
}
