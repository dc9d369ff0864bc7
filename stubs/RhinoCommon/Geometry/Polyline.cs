// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

public partial class Polyline : Rhino.Collections.Point3dList
{
  public Polyline(IEnumerable<Point3d> collection) : base(collection) { }
  public int SegmentCount => Math.Max(0, Count - 1);
  /// <summary>
  /// This allows a gap of up to RhinoMath.ZeroTolerance between the ends, while RhinoCommon's
  /// IsClosed asks for identical start and end points.
  /// </summary>
  public bool IsClosed => Count >= 4 && this[0].DistanceTo(this[Count - 1]) <= RhinoMath.ZeroTolerance;
  public double Length => Enumerable.Range(0, SegmentCount).Sum(i => this[i].DistanceTo(this[i + 1]));
  public Line SegmentAt(int index) => new(this[index], this[index + 1]);

  public Point3d PointAt(double t)
  {
    if (Count == 0) return Point3d.Unset;
    int i = (int)Math.Clamp(Math.Floor(t), 0, Math.Max(0, SegmentCount - 1));
    return SegmentCount == 0 ? this[0] : SegmentAt(i).PointAt(t - i);
  }

  public double ClosestParameter(Point3d testPoint)
  {
    if (SegmentCount == 0) return 0;
    double best = 0, d = double.MaxValue;
    for (int i = 0; i < SegmentCount; i++)
    {
      var (t, e) = Curve.Nearest(this[i], this[i + 1], testPoint);
      if (e < d) (best, d) = (i + t, e);
    }
    return best;
  }

  public Point3d ClosestPoint(Point3d testPoint) => PointAt(ClosestParameter(testPoint));
}
