// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

public partial class Polyline
{
  public NurbsCurve ToNurbsCurve() { throw new NotImplementedException(); }
  public PolylineCurve ToPolylineCurve() { throw new NotImplementedException(); }
}
