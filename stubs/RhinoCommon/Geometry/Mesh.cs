// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

public partial class Mesh : Rhino.Geometry.GeometryBase
{
  public Mesh() { }
  public void Append(Mesh other) { throw new NotImplementedException(); }
  public MeshPoint ClosestMeshPoint(Point3d testPoint, double maximumDistance) { throw new NotImplementedException(); }
  public Point3d ClosestPoint(Point3d testPoint) { throw new NotImplementedException(); }
  public int ClosestPoint(Point3d testPoint, out Point3d pointOnMesh, out Vector3d normalAtPoint, double maximumDistance) { throw new NotImplementedException(); }
  public bool Compact() { throw new NotImplementedException(); }
  public static Mesh CreateFromBox(Box box, int xCount, int yCount, int zCount) { throw new NotImplementedException(); }
  public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters meshingParameters) { throw new NotImplementedException(); }
  public static Mesh CreateFromSubD(SubD subd, int displayDensity) { throw new NotImplementedException(); }
  public Mesh DuplicateMesh() { throw new NotImplementedException(); }
  public Polyline[] GetNakedEdges() { throw new NotImplementedException(); }
  public Vector3d NormalAt(MeshPoint meshPoint) { throw new NotImplementedException(); }
  public Point3d PointAt(MeshPoint meshPoint) { throw new NotImplementedException(); }
  public void SetTextureCoordinates(TextureMapping tm, Transform xf, bool lazy) { throw new NotImplementedException(); }
  public int UnifyNormals() { throw new NotImplementedException(); }
  public void Weld(double angleToleranceRadians) { throw new NotImplementedException(); }
  public MeshFaceNormalList FaceNormals { get => throw new NotImplementedException(); }
  public MeshFaceList Faces { get => throw new NotImplementedException(); }
  public bool IsClosed { get => throw new NotImplementedException(); }
  public MeshVertexNormalList Normals { get => throw new NotImplementedException(); }
  public MeshTextureCoordinateList TextureCoordinates { get => throw new NotImplementedException(); }
  public MeshTopologyEdgeList TopologyEdges { get => throw new NotImplementedException(); }
  public MeshTopologyVertexList TopologyVertices { get => throw new NotImplementedException(); }
  public MeshVertexList Vertices { get => throw new NotImplementedException(); }
  internal override System.Text.Json.Nodes.JsonObject ToJsonNode() { throw new NotImplementedException(); }
  internal static Mesh FromJsonNode(System.Text.Json.Nodes.JsonObject node) { throw new NotImplementedException(); }
}
