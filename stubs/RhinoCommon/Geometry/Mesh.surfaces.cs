// Stand-in for RhinoCommon (the CAD program's API): meshing brep faces.

namespace Rhino.Geometry;

public partial class Mesh
{
  // One mesh per face: a grid over the face's loop box, each cell clipped to the loop (whole cells
  // stay quads, cut ones are triangulated), or a planar face triangulated from its loop alone.
  public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters meshingParameters) =>
    brep?.Faces.Select(f => FromFace(f, meshingParameters ?? MeshingParameters.Default)).ToArray();

  static Mesh FromFace(BrepFace face, MeshingParameters mp)
  {
    var mesh = new Mesh();
    Interval du = face.Domain(0), dv = face.Domain(1);
    var (bu, bv) = face.LoopBox();
    var (nu, nv, flat) = GridFor(face, bu, bv, mp);
    double qu = 1e-9 * bu.Length, qv = 1e-9 * bv.Length;
    var index = new Dictionary<(long, long), int>();
    var at = new List<Point3d>();
    int Vertex(Point2d p)
    {
      var key = ((long)Math.Round(p.X / qu), (long)Math.Round(p.Y / qv));
      if (index.TryGetValue(key, out var i)) return i;
      var q = face.PointAt(p.X, p.Y);
      var n = face.NormalAt(p.X, p.Y);
      at.Add(q);
      mesh.Vertices.Add(q.X, q.Y, q.Z);
      mesh.Normals.Add(n);
      mesh.TextureCoordinates.Add(du.NormalizedParameterAt(p.X), dv.NormalizedParameterAt(p.Y));
      return index[key] = at.Count - 1;
    }
    void Polygon(IList<Point2d> poly)
    {
      var ids = poly.Select(Vertex).ToList();
      foreach (var (a, b, c) in Ears(poly))
        if (Vector3d.CrossProduct(at[ids[b]] - at[ids[a]], at[ids[c]] - at[ids[a]]).Length > 0) mesh.Faces.AddFace(ids[a], ids[b], ids[c]);
    }
    var loop = face.Poly;
    if (flat && (mp.SimplePlanes || mp.MaximumEdgeLength <= 0)) Polygon(loop);
    else
      for (int i = 0; i < nu; i++)
        for (int j = 0; j < nv; j++)
        {
          double u0 = bu.ParameterAt((double)i / nu), u1 = bu.ParameterAt((i + 1.0) / nu), v0 = bv.ParameterAt((double)j / nv), v1 = bv.ParameterAt((j + 1.0) / nv);
          var piece = CellOf(loop, u0, u1, v0, v1);
          if (piece.Count < 3) continue;
          if (Math.Abs(Area(piece) - (u1 - u0) * (v1 - v0)) > 1e-9 * (u1 - u0) * (v1 - v0)) { Polygon(piece); continue; }
          var ids = new[] { (u0, v0), (u1, v0), (u1, v1), (u0, v1) }.Select(c => Vertex(new Point2d(c.Item1, c.Item2))).ToList();
          // A side collapsed to a point (a pole) leaves a triangle.
          for (int k = 0; k < 4 && ids.Count == 4; k++)
            if (at[ids[k]].DistanceTo(at[ids[(k + 1) % 4]]) <= 1e-12 * (1 + at[ids[k]].DistanceTo(Point3d.Origin))) ids.RemoveAt(k);
          if (ids.Count == 4) mesh.Faces.AddFace(ids[0], ids[1], ids[2], ids[3]);
          else if (ids.Count == 3) mesh.Faces.AddFace(ids[0], ids[1], ids[2]);
        }
    return mesh;
  }

  // Cells across the loop box: enough that the normal turns at most the angle across one, and edges
  // within the lengths asked for, measured on a few rows of samples.
  static (int nu, int nv, bool flat) GridFor(BrepFace face, Interval bu, Interval bv, MeshingParameters mp)
  {
    const int k = 8;
    var p = new Point3d[k + 1, k + 1];
    var n = new Vector3d[k + 1, k + 1];
    for (int i = 0; i <= k; i++)
      for (int j = 0; j <= k; j++)
      {
        double u = bu.ParameterAt((double)i / k), v = bv.ParameterAt((double)j / k);
        (p[i, j], n[i, j]) = (face.PointAt(u, v), face.NormalAt(u, v));
      }
    (double len, double turn) Along(bool alongU)
    {
      double len = 0, turn = 0;
      for (int r = 0; r <= k; r++)
      {
        double l = 0, t = 0;
        for (int s = 0; s < k; s++)
        {
          var (a, b) = alongU ? ((s, r), (s + 1, r)) : ((r, s), (r, s + 1));
          l += p[a.Item1, a.Item2].DistanceTo(p[b.Item1, b.Item2]);
          t += Vector3d.VectorAngle(n[a.Item1, a.Item2], n[b.Item1, b.Item2]);
        }
        (len, turn) = (Math.Max(len, l), Math.Max(turn, t));
      }
      return (len, turn);
    }
    var ((lu, tu), (lv, tv)) = (Along(true), Along(false));
    int Count(double len, double turn)
    {
      double c = Math.Max(1, Math.Ceiling(turn / mp.Angle));
      if (mp.MaximumEdgeLength > 0) c = Math.Max(c, Math.Ceiling(len / mp.MaximumEdgeLength));
      if (mp.MinimumEdgeLength > 0) c = Math.Min(c, Math.Max(1, Math.Floor(len / mp.MinimumEdgeLength)));
      return (int)Math.Min(c, 1000);
    }
    int cu = Count(lu, tu), cv = Count(lv, tv);
    if (mp.GridAspectRatio > 0 && lu > 0 && lv > 0)
    {
      if (lu / cu > mp.GridAspectRatio * lv / cv) cu = (int)Math.Min(1000, Math.Ceiling(lu * cv / (mp.GridAspectRatio * lv)));
      if (lv / cv > mp.GridAspectRatio * lu / cu) cv = (int)Math.Min(1000, Math.Ceiling(lv * cu / (mp.GridAspectRatio * lu)));
    }
    return (cu, cv, tu + tv < 1e-6);
  }

  internal static double Area(IList<Point2d> p)
  {
    double a = 0;
    for (int i = 0; i < p.Count; i++) a += p[i].X * p[(i + 1) % p.Count].Y - p[(i + 1) % p.Count].X * p[i].Y;
    return a / 2;
  }

  // The loop clipped to a cell, one side at a time; points on a side get its coordinate exactly, so
  // neighbouring cells share them.
  static List<Point2d> CellOf(IList<Point2d> loop, double u0, double u1, double v0, double v1)
  {
    var poly = loop.ToList();
    foreach (var (axis, at, keepBelow) in new[] { (0, u0, false), (0, u1, true), (1, v0, false), (1, v1, true) })
    {
      double F(Point2d p) => keepBelow ? (axis == 0 ? p.X : p.Y) - at : at - (axis == 0 ? p.X : p.Y);
      poly = Brep.Clip(poly, F, p => axis == 0 ? new Point2d(at, p.Y) : new Point2d(p.X, at));
      if (poly.Count == 0) break;
    }
    return poly;
  }

  // Ear clipping of a counter-clockwise polygon; collinear points are dropped.
  static List<(int, int, int)> Ears(IList<Point2d> p)
  {
    var tris = new List<(int, int, int)>();
    var idx = Enumerable.Range(0, p.Count).ToList();
    double Cross(int a, int b, int c) => (p[b].X - p[a].X) * (p[c].Y - p[a].Y) - (p[b].Y - p[a].Y) * (p[c].X - p[a].X);
    bool Inside(int m, int a, int b, int c) => Cross(a, b, m) > 0 && Cross(b, c, m) > 0 && Cross(c, a, m) > 0;
    while (idx.Count > 3)
    {
      int n = idx.Count, cut = -1;
      for (int k = 0; k < n && cut < 0; k++)
      {
        int a = idx[(k + n - 1) % n], b = idx[k], c = idx[(k + 1) % n];
        double cr = Cross(a, b, c);
        if (cr == 0 || cr > 0 && !idx.Any(m => m != a && m != b && m != c && Inside(m, a, b, c)))
        {
          if (cr > 0) tris.Add((a, b, c));
          cut = k;
        }
      }
      if (cut < 0)
      {
        for (int k = 1; k + 1 < n; k++) tris.Add((idx[0], idx[k], idx[k + 1]));
        return tris;
      }
      idx.RemoveAt(cut);
    }
    if (idx.Count == 3 && Cross(idx[0], idx[1], idx[2]) > 0) tris.Add((idx[0], idx[1], idx[2]));
    return tris;
  }
}
