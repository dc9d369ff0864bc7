// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

public partial class Brep : Rhino.Geometry.GeometryBase
{
  public int AddSurface(Surface surface) { throw new NotImplementedException(); }
  public Brep CapPlanarHoles(double tolerance) { throw new NotImplementedException(); }
  public bool ClosestPoint(Point3d testPoint, out Point3d closestPoint, out ComponentIndex ci, out double s, out double t, double maximumDistance, out Vector3d normal) { throw new NotImplementedException(); }
  public void Compact() { throw new NotImplementedException(); }
  public static Brep CreateFromRevSurface(RevSurface surface, bool capStart, bool capEnd) { throw new NotImplementedException(); }
  public static Brep CreateFromSurface(Surface surface) { throw new NotImplementedException(); }
  public static Brep[] CreatePlanarBreps(Curve inputLoop, double tolerance) { throw new NotImplementedException(); }
  public Brep DuplicateBrep() { throw new NotImplementedException(); }
  public static Brep[] JoinBreps(IEnumerable<Brep> brepsToJoin, double tolerance) { throw new NotImplementedException(); }
  public Brep[] Trim(Plane cutter, double intersectionTolerance) { throw new NotImplementedException(); }
  public BrepEdgeList Edges { get => throw new NotImplementedException(); }
  public BrepFaceList Faces { get => throw new NotImplementedException(); }
  public bool IsSolid { get => throw new NotImplementedException(); }
  public BrepTrimList Trims { get => throw new NotImplementedException(); }
  public BrepVertexList Vertices { get => throw new NotImplementedException(); }
  internal override System.Text.Json.Nodes.JsonObject ToJsonNode() { throw new NotImplementedException(); }
  internal static Brep FromJsonNode(System.Text.Json.Nodes.JsonObject node) { throw new NotImplementedException(); }
}
