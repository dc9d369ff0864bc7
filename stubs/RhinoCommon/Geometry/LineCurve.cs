// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

public partial class LineCurve : Rhino.Geometry.Curve
{
  public LineCurve(Line line) { }
  public LineCurve(Point3d from, Point3d to) { }
}
