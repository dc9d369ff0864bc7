// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

public partial class MeshingParameters
{
  public MeshingParameters() { }
  public static MeshingParameters Default { get => throw new NotImplementedException(); }
  public static MeshingParameters FastRenderMesh { get => throw new NotImplementedException(); }
  public double GridAspectRatio { set => throw new NotImplementedException(); }
  public double MaximumEdgeLength { set => throw new NotImplementedException(); }
  public double MinimumEdgeLength { set => throw new NotImplementedException(); }
  public bool SimplePlanes { set => throw new NotImplementedException(); }
}
