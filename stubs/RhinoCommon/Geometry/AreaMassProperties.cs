// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

public partial class AreaMassProperties
{
  AreaMassProperties(double area, Point3d centroid) { (Area, Centroid) = (area, centroid); }

  // Shoelace over the curve's fine polyline, in its plane.
  public static AreaMassProperties Compute(Curve closedPlanarCurve)
  {
    var c = closedPlanarCurve;
    if (c == null || !c.IsClosed || !c.TryGetPlane(out var plane, 1e-6 * Math.Max(1, c.GetBoundingBox(true).Diagonal.Length)))
      return null;
    var uv = c.Samples.Select(q => { var d = q - plane.Origin; return (x: d * plane.XAxis, y: d * plane.YAxis); }).ToArray();
    double a = 0, cx = 0, cy = 0;
    for (int i = 0; i + 1 < uv.Length; i++)
    {
      var (p, q) = (uv[i], uv[i + 1]);
      var cross = p.x * q.y - q.x * p.y;
      (a, cx, cy) = (a + cross / 2, cx + (p.x + q.x) * cross / 6, cy + (p.y + q.y) * cross / 6);
    }
    return a == 0 ? null : new AreaMassProperties(Math.Abs(a), plane.PointAt(cx / a, cy / a));
  }
  public static AreaMassProperties Compute(Mesh mesh) => mesh == null ? null : FromMeshes(new[] { mesh });
  /// <summary>
  /// The area here comes from a mesh of the brep made with default meshing settings, so it is
  /// approximate for curved faces; the CAD program works from the surfaces themselves.
  /// </summary>
  public static AreaMassProperties Compute(Brep brep) => brep == null ? null : FromMeshes(Mesh.CreateFromBrep(brep, MeshingParameters.Default));

  // Sums the triangles of the meshes' faces, quads split along A-C.
  static AreaMassProperties FromMeshes(Mesh[] meshes)
  {
    if (meshes == null || meshes.Length == 0) return null;
    double area = 0, x = 0, y = 0, z = 0;
    void Add(Point3d a, Point3d b, Point3d c)
    {
      var t = Vector3d.CrossProduct(b - a, c - a).Length / 2;
      (area, x, y, z) = (area + t, x + t * (a.X + b.X + c.X) / 3, y + t * (a.Y + b.Y + c.Y) / 3, z + t * (a.Z + b.Z + c.Z) / 3);
    }
    foreach (var m in meshes.Where(m => m != null))
      for (int i = 0; i < m.Faces.Count; i++)
      {
        var f = m.Faces[i];
        Add(m.Vertices[f.A], m.Vertices[f.B], m.Vertices[f.C]);
        if (f.IsQuad) Add(m.Vertices[f.A], m.Vertices[f.C], m.Vertices[f.D]);
      }
    return new AreaMassProperties(area, area > 0 ? new Point3d(x / area, y / area, z / area) : Point3d.Unset);
  }

  public double Area { get; }
  public Point3d Centroid { get; }
}
