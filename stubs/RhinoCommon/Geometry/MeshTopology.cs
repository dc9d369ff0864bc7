// Stand-in for RhinoCommon (the CAD program's API): a mesh's vertices grouped by position (within a tolerance), and its edges.

namespace Rhino.Geometry;

internal sealed class MeshTopology
{
  internal readonly int[] VertexToTop;
  internal readonly List<Point3d> Points = new();
  internal readonly List<List<int>> VertexFaces = new(), EdgeFaces = new();
  internal readonly List<(int A, int B)> Edges = new();
  internal readonly Dictionary<(int, int), int> EdgeIndex = new();
  internal readonly int[][] FaceEdges;

  internal MeshTopology(Mesh m)
  {
    // Vertices within a millionth of the mesh's size of each other are one. They are found through
    // a grid of cells twice that size: a near point lies in one of the 8 cells on the point's near sides.
    double tolerance = m.V.Count == 0 ? 0 : Math.Max(1e-12, 1e-6 * m.ComputeBoundingBox().Diagonal.Length);
    var cells = new Dictionary<(long, long, long), List<int>>();
    VertexToTop = new int[m.V.Count];
    for (int i = 0; i < m.V.Count; i++)
    {
      var p = m.P(i);
      double x = p.X / (2 * tolerance), y = p.Y / (2 * tolerance), z = p.Z / (2 * tolerance);
      var cell = ((long)Math.Floor(x), (long)Math.Floor(y), (long)Math.Floor(z));
      int sx = x - cell.Item1 < 0.5 ? -1 : 1, sy = y - cell.Item2 < 0.5 ? -1 : 1, sz = z - cell.Item3 < 0.5 ? -1 : 1;
      int t = -1;
      for (int d = 0; d < 8 && t < 0; d++)
        if (cells.TryGetValue((cell.Item1 + (d & 1) * sx, cell.Item2 + (d >> 1 & 1) * sy, cell.Item3 + (d >> 2) * sz), out var near))
          t = near.FirstOrDefault(k => Points[k].DistanceToSquared(p) <= tolerance * tolerance, -1);
      if (t < 0)
      {
        t = Points.Count;
        Points.Add(p); VertexFaces.Add(new());
        (cells.TryGetValue(cell, out var list) ? list : cells[cell] = new()).Add(t);
      }
      VertexToTop[i] = t;
    }
    FaceEdges = new int[m.F.Count][];
    for (int f = 0; f < m.F.Count; f++)
    {
      foreach (int c in m.F[f].Corners) AddOnce(VertexFaces[VertexToTop[c]], f);
      var edges = new List<int>(4);
      foreach (var (a, b) in Sides(m.F[f]))
      {
        if (!EdgeIndex.TryGetValue(Pair(a, b), out int e))
        {
          EdgeIndex[Pair(a, b)] = e = Edges.Count;
          Edges.Add(Pair(a, b)); EdgeFaces.Add(new(2));
        }
        AddOnce(EdgeFaces[e], f);
        edges.Add(e);
      }
      FaceEdges[f] = edges.ToArray();
    }
  }

  static void AddOnce(List<int> list, int f) { if (list.Count == 0 || list[^1] != f) list.Add(f); }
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
