// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

public partial class Curve : Rhino.Geometry.GeometryBase
{
  public bool ClosestPoint(Point3d testPoint, out double t) { throw new NotImplementedException(); }
  public PointContainment Contains(Point3d testPoint, Plane plane, double tolerance) { throw new NotImplementedException(); }
  public Curve DuplicateCurve() { throw new NotImplementedException(); }
  public Curve Extend(CurveEnd side, double length, CurveExtensionStyle style) { throw new NotImplementedException(); }
  public double GetLength() { throw new NotImplementedException(); }
  public bool IsPlanar() { throw new NotImplementedException(); }
  public bool IsPlanar(double tolerance) { throw new NotImplementedException(); }
  public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves, double joinTolerance) { throw new NotImplementedException(); }
  public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves, double joinTolerance, bool preserveDirection) { throw new NotImplementedException(); }
  public bool LengthParameter(double segmentLength, out double t) { throw new NotImplementedException(); }
  public Point3d PointAt(double t) { throw new NotImplementedException(); }
  public static Curve ProjectToPlane(Curve curve, Plane plane) { throw new NotImplementedException(); }
  public PolylineCurve ToPolyline(double tolerance, double angleTolerance, double minimumLength, double maximumLength) { throw new NotImplementedException(); }
  public bool TryGetPlane(out Plane plane, double tolerance) { throw new NotImplementedException(); }
  public bool TryGetPolyline(out Polyline polyline) { throw new NotImplementedException(); }
  public Interval Domain { get => throw new NotImplementedException(); }
  public bool IsClosed { get => throw new NotImplementedException(); }
  public Point3d PointAtEnd { get => throw new NotImplementedException(); }
  public Point3d PointAtStart { get => throw new NotImplementedException(); }
  public int SpanCount { get => throw new NotImplementedException(); }
}
