// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

public partial class BrepEdge : Rhino.Geometry.Curve
{
  public int EdgeIndex { get => throw new NotImplementedException(); }
}
