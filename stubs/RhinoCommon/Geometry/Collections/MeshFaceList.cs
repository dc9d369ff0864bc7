// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry.Collections;

public partial class MeshFaceList
{
  public int AddFace(MeshFace face) { throw new NotImplementedException(); }
  public int[] AdjacentFaces(int faceIndex) { throw new NotImplementedException(); }
  public bool ConvertQuadsToTriangles() { throw new NotImplementedException(); }
  public Mesh ExtractFaces(IEnumerable<int> faceIndices) { throw new NotImplementedException(); }
  public Point3d GetFaceCenter(int faceIndex) { throw new NotImplementedException(); }
  public int Count { get => throw new NotImplementedException(); }
  public MeshFace this[int index] { get => throw new NotImplementedException(); }
}
