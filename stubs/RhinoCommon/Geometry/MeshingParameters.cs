// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

// How finely Mesh.CreateFromBrep meshes a face; Angle is the most the normal may turn across a cell.
public partial class MeshingParameters
{
  public static MeshingParameters Default { get => new(); }
  public static MeshingParameters FastRenderMesh { get => new() { Angle = Math.PI / 9, GridAspectRatio = 0 }; }
  public double GridAspectRatio { internal get; set; } = 6;
  public double MaximumEdgeLength { internal get; set; }
  public double MinimumEdgeLength { internal get; set; } = 0.0001;
  public bool SimplePlanes { internal get; set; }
  internal double Angle = Math.PI / 18;
}
