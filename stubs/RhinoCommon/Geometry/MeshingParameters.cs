// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

// How finely a brep face is meshed: a grid over its domain whose cells keep the normal from turning
// more than Angle, no longer than MaximumEdgeLength and no shorter than MinimumEdgeLength where those
// are set, and no more out of square than GridAspectRatio. With SimplePlanes, or no maximum edge, a
// planar face is triangulated from its loop alone.
public partial class MeshingParameters
{
  public MeshingParameters() { }
  public static MeshingParameters Default { get => new(); }
  public static MeshingParameters FastRenderMesh { get => new() { Angle = Math.PI / 9, GridAspectRatio = 0 }; }
  public double GridAspectRatio { internal get; set; } = 6;
  public double MaximumEdgeLength { internal get; set; }
  public double MinimumEdgeLength { internal get; set; } = 0.0001;
  public bool SimplePlanes { internal get; set; }
  internal double Angle = Math.PI / 18;
}
