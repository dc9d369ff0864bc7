// Stand-in for RhinoCommon (the CAD program's API): a circle's exact NURBS form.

namespace Rhino.Geometry;

public partial struct Circle
{
  public NurbsCurve ToNurbsCurve() => IsValid ? Arc.RationalArc(Plane, Radius, 0, 2 * Math.PI) : null;
}
