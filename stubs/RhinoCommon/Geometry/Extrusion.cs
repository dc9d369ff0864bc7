// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

public partial class Extrusion : Rhino.Geometry.Surface
{
  public Mesh GetMesh(MeshType meshType) { throw new NotImplementedException(); }
  public Brep ToBrep(bool splitKinkyFaces) { throw new NotImplementedException(); }
  public bool IsSolid { get => throw new NotImplementedException(); }
  internal override System.Text.Json.Nodes.JsonObject ToJsonNode() { throw new NotImplementedException(); }
  internal static Extrusion FromJsonNode(System.Text.Json.Nodes.JsonObject node) { throw new NotImplementedException(); }
}
