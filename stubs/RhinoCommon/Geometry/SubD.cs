// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

public partial class SubD : Rhino.Geometry.GeometryBase
{
  public static SubD CreateFromMesh(Mesh mesh) { throw new NotImplementedException(); }
  public Brep ToBrep() { throw new NotImplementedException(); }
  public Brep ToBrep(SubDToBrepOptions options) { throw new NotImplementedException(); }
  public uint UpdateAllTagsAndSectorCoefficients() { throw new NotImplementedException(); }
  public SubDEdgeList Edges { get => throw new NotImplementedException(); }
  public SubDFaceList Faces { get => throw new NotImplementedException(); }
  public bool IsSolid { get => throw new NotImplementedException(); }
  public SubDVertexList Vertices { get => throw new NotImplementedException(); }
  internal override System.Text.Json.Nodes.JsonObject ToJsonNode() { throw new NotImplementedException(); }
  internal static SubD FromJsonNode(System.Text.Json.Nodes.JsonObject node) { throw new NotImplementedException(); }
}
