// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.
using System.Text.Json.Nodes;

namespace Rhino.Render;

public partial class TextureMapping : Rhino.DocObjects.ModelComponent
{
  Guid _id = Guid.NewGuid();
  // The mapping's frame: a plane with its extents for planar and box mappings; the centre and axis for a sphere.
  Plane _plane = Plane.WorldXY;
  Interval _dx = new(0, 1), _dy = new(0, 1), _dz = new(0, 1);

  public override Guid Id { get => _id; }
  // No mapping made here is a mesh mapping, so none carries a mesh.
  public bool TryGetMappingMesh(out Mesh mesh)
  {
    mesh = null;
    return false;
  }
  public TextureMappingType MappingType { get; private init; }
  public Transform PrimitiveTransform { get => MappingType is TextureMappingType.None or TextureMappingType.SurfaceParameters ? Transform.Identity : Transform.PlaneToPlane(Plane.WorldXY, _plane); }
  public Transform UvwTransform { get; internal set; } = Transform.Identity;

  public static TextureMapping CreatePlaneMapping(Plane plane, Interval dx, Interval dy, Interval dz) =>
    new() { MappingType = TextureMappingType.PlaneMapping, _plane = plane, _dx = dx, _dy = dy, _dz = dz };
  public static TextureMapping CreateBoxMapping(Plane plane, Interval dx, Interval dy, Interval dz, bool capped) =>
    new() { MappingType = TextureMappingType.BoxMapping, _plane = plane, _dx = dx, _dy = dy, _dz = dz };
  public static TextureMapping CreateSphereMapping(Sphere sphere) =>
    new() { MappingType = TextureMappingType.SphereMapping, _plane = new Plane(sphere.Center, sphere.NorthPole - sphere.Center) };
  public static TextureMapping CreateSurfaceParameterMapping() => new() { MappingType = TextureMappingType.SurfaceParameters };

  // Texture coordinates (u, v, w) for each vertex of the mesh, which has moved by objectXform since
  // the mapping was set; null when this mapping cannot give them.
  internal Point3d[] Evaluate(Mesh mesh, Transform objectXform)
  {
    if (MappingType == TextureMappingType.SurfaceParameters)
      return mesh.TextureCoordinates.Count == mesh.Vertices.Count ? mesh.TC.Select(t => new Point3d(t.X, t.Y, 0)).ToArray() : null;
    if (MappingType == TextureMappingType.None) return null;
    // The frame is carried along with the object; a vertex's coordinates in it come by Cramer's rule.
    var o = _plane.Origin;
    var ends = new[] { o + _plane.XAxis, o + _plane.YAxis, o + _plane.ZAxis };
    o.Transform(objectXform);
    var e = ends.Select(p => { p.Transform(objectXform); return p - o; }).ToArray();
    Vector3d cyz = Vector3d.CrossProduct(e[1], e[2]), czx = Vector3d.CrossProduct(e[2], e[0]), cxy = Vector3d.CrossProduct(e[0], e[1]);
    double det = e[0] * cyz;
    if (Math.Abs(det) < 1e-300) return null;
    Vector3d Local(Vector3d d) => new(d * cyz / det, d * czx / det, d * cxy / det);
    var normals = MappingType == TextureMappingType.BoxMapping ? mesh.VertexNormals() : null;
    var uvw = new Point3d[mesh.V.Count];
    for (int i = 0; i < uvw.Length; i++)
    {
      var l = Local(mesh.P(i) - o);
      double x = _dx.NormalizedParameterAt(l.X), y = _dy.NormalizedParameterAt(l.Y), z = _dz.NormalizedParameterAt(l.Z);
      if (MappingType == TextureMappingType.PlaneMapping) uvw[i] = new Point3d(x, y, z);
      else if (MappingType == TextureMappingType.SphereMapping)
      {
        double u = Math.Atan2(l.Y, l.X) / (2 * Math.PI);
        uvw[i] = new Point3d(u < 0 ? u + 1 : u, Math.Atan2(l.Z, Math.Sqrt(l.X * l.X + l.Y * l.Y)) / Math.PI + 0.5, l.Length);
      }
      else
      {
        // Box: the side the normal faces most, seen from outside.
        var n = Local(normals[i]);
        double ax = Math.Abs(n.X), ay = Math.Abs(n.Y), az = Math.Abs(n.Z);
        uvw[i] = ax >= ay && ax >= az ? new Point3d(n.X > 0 ? y : 1 - y, z, x)
          : ay >= az ? new Point3d(n.Y > 0 ? 1 - x : x, z, y)
          : new Point3d(x, n.Z > 0 ? y : 1 - y, z);
      }
    }
    if (MappingType == TextureMappingType.SphereMapping) CloseSeam(mesh, uvw);
    return uvw;
  }

  // A vertex on the seam whose faces all lie on the far side of it takes u = 1 instead of 0.
  static void CloseSeam(Mesh mesh, Point3d[] uvw)
  {
    var want = new int[uvw.Length];
    var uses = new int[uvw.Length];
    foreach (var f in mesh.F)
    {
      var c = f.Corners;
      bool wraps = c.Max(i => uvw[i].X) - c.Min(i => uvw[i].X) > 0.5;
      foreach (int i in c.Distinct()) { uses[i]++; if (wraps && uvw[i].X < 0.5) want[i]++; }
    }
    for (int i = 0; i < uvw.Length; i++)
      if (uses[i] > 0 && want[i] == uses[i]) uvw[i] = new Point3d(uvw[i].X + 1, uvw[i].Y, uvw[i].Z);
  }

  // {"type":"TextureMapping","mapping":"PlaneMapping","origin":[x,y,z],"xaxis":[..],"yaxis":[..],"dx":[t0,t1],"dy":..,"dz":..}
  // with an optional "id" and "uvw" (16 numbers, row by row).
  internal override JsonObject ToJsonNode()
  {
    JsonArray Pair(Interval i) => new(i.T0, i.T1);
    var node = new JsonObject
    {
      ["type"] = "TextureMapping", ["mapping"] = MappingType.ToString(), ["id"] = _id.ToString(),
      ["origin"] = JsonPoint(_plane.Origin), ["xaxis"] = JsonPoint((Point3d)_plane.XAxis), ["yaxis"] = JsonPoint((Point3d)_plane.YAxis),
      ["dx"] = Pair(_dx), ["dy"] = Pair(_dy), ["dz"] = Pair(_dz),
    };
    if (!UvwTransform.IsIdentity) node["uvw"] = File3dm.XformJson(UvwTransform);
    return node;
  }
  internal static new TextureMapping FromJsonNode(JsonObject node)
  {
    Interval Pair(string key) => node[key] is JsonArray a ? new((double)a[0], (double)a[1]) : new(0, 1);
    return new()
    {
      MappingType = Enum.Parse<TextureMappingType>((string)node["mapping"]),
      _id = node["id"] is JsonNode id ? Guid.Parse((string)id) : Guid.NewGuid(),
      _plane = node["origin"] is null ? Plane.WorldXY : new Plane(PointFromJson(node["origin"]), (Vector3d)PointFromJson(node["xaxis"]), (Vector3d)PointFromJson(node["yaxis"])),
      _dx = Pair("dx"), _dy = Pair("dy"), _dz = Pair("dz"), UvwTransform = node["uvw"] is JsonNode m ? File3dm.XformFrom(m) : Transform.Identity,
    };
  }
}
