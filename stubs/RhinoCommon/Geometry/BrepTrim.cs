// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

public partial class BrepTrim : Rhino.Geometry.Curve
{
  public BrepEdge Edge { get => throw new NotImplementedException(); }
}
