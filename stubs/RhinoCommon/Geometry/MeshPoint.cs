// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

public partial class MeshPoint
{
  internal MeshPoint(int face, Point3d point, double[] t) { FaceIndex = face; Point = point; T = t; }
  public int FaceIndex { get; }
  public Point3d Point { get; }
  // Weights of the face's corners A, B, C, D; a quad's point lies in ABC or ACD, so one weight is 0.
  public double[] T { get; }
}
