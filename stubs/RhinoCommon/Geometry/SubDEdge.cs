// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

public partial class SubDEdge : Rhino.Geometry.SubDComponent
{
  public NurbsCurve ToNurbsCurve(bool clampEnds) { throw new NotImplementedException(); }
  public Line ControlNetLine { get => throw new NotImplementedException(); }
  public SubDEdgeTag Tag { set => throw new NotImplementedException(); }
}
