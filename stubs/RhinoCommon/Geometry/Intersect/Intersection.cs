// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry.Intersect;

public static partial class Intersection
{
  // Where the segment crosses the mesh's triangles (a quad as ABC and ACD), in order along it.
  public static Point3d[] MeshLine(Mesh mesh, Line line, out int[] faceIds)
  {
    var hits = new List<(double t, int face)>();
    Vector3d d = line.To - line.From;
    for (int f = 0; f < mesh.F.Count; f++)
    {
      var x = mesh.F[f];
      foreach (var (a, b, c) in x.IsQuad ? new[] { (x.A, x.B, x.C), (x.A, x.C, x.D) } : new[] { (x.A, x.B, x.C) })
      {
        // Möller–Trumbore.
        Point3d p0 = mesh.P(a);
        Vector3d e1 = mesh.P(b) - p0, e2 = mesh.P(c) - p0, h = Vector3d.CrossProduct(d, e2);
        double det = e1 * h;
        if (Math.Abs(det) <= 1e-12 * e1.Length * e2.Length * d.Length) continue;
        Vector3d s = line.From - p0, q = Vector3d.CrossProduct(s, e1);
        double u = s * h / det, v = d * q / det, t = e2 * q / det;
        const double eps = 1e-12;
        if (u >= -eps && v >= -eps && u + v <= 1 + eps && t >= -eps && t <= 1 + eps) hits.Add((t, f));
      }
    }
    hits.Sort((p, q) => p.t.CompareTo(q.t));
    // A crossing on a shared edge is one point, not one per triangle.
    var kept = hits.Where((h, i) => i == 0 || h.t - hits[i - 1].t > 1e-10).ToList();
    faceIds = kept.Select(h => h.face).ToArray();
    return kept.Select(h => line.From + d * h.t).ToArray();
  }
}
