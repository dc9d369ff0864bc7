// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Render;

public partial class TextureMapping : Rhino.DocObjects.ModelComponent
{
  public bool TryGetMappingMesh(out Mesh mesh) { throw new NotImplementedException(); }
  public TextureMappingType MappingType { get => throw new NotImplementedException(); }
  public Transform PrimitiveTransform { get => throw new NotImplementedException(); }
  public Transform UvwTransform { get => throw new NotImplementedException(); }
  public static TextureMapping CreatePlaneMapping(Plane plane, Interval dx, Interval dy, Interval dz) { throw new NotImplementedException(); }
  public static TextureMapping CreateBoxMapping(Plane plane, Interval dx, Interval dy, Interval dz, bool capped) { throw new NotImplementedException(); }
  public static TextureMapping CreateSphereMapping(Sphere sphere) { throw new NotImplementedException(); }
  public static TextureMapping CreateSurfaceParameterMapping() { throw new NotImplementedException(); }
}
