// Stand-in for RhinoCommon (the CAD program's API): a polyline as a curve.

namespace Rhino.Geometry;

public partial class Polyline
{
  public NurbsCurve ToNurbsCurve() => Count < 2 ? null : new NurbsCurve(1, this.ToArray(), null, Enumerable.Range(0, Count).Select(i => (double)i).ToArray());
  public PolylineCurve ToPolylineCurve() => new(this);
}
