// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

// The curve in space that one or more trims run along.
public partial class BrepEdge : Rhino.Geometry.Curve
{
  internal Curve EdgeCurve;
  internal Point3d[] Image;
  internal int Index;
  internal readonly List<BrepTrim> TrimList = new();

  internal BrepEdge(Curve curve, Point3d[] image, int index) => (EdgeCurve, Image, Index) = (curve, image, index);

  public int EdgeIndex { get => Index; }

  public override Interval Domain { get => EdgeCurve.Domain; }
  public override Point3d PointAt(double t) => EdgeCurve.PointAt(t);
  internal override IEnumerable<double> SampleParameters() => EdgeCurve.SampleParameters();
  internal override bool IsPiecewiseLinear { get => EdgeCurve.IsPiecewiseLinear; }
  public override GeometryBase Duplicate() => EdgeCurve.Duplicate();
}
