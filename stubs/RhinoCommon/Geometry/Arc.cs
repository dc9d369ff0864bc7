// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

public partial struct Arc
{
  public Arc(Plane plane, double radius, double angleRadians) { Plane = plane; Radius = radius; AngleDomain = new Interval(0, angleRadians); }
  public Arc(Circle circle, double angleRadians) : this(circle.Plane, circle.Radius, angleRadians) { }
  public Arc(Circle circle, Interval angleIntervalRadians) { Plane = circle.Plane; Radius = circle.Radius; AngleDomain = angleIntervalRadians; }

  public Arc(Point3d startPoint, Point3d pointOnInterior, Point3d endPoint)
  {
    var circle = new Circle(startPoint, pointOnInterior, endPoint);
    circle.ClosestParameter(endPoint, out double end);
    Plane = circle.Plane;
    Radius = circle.Radius;
    AngleDomain = new Interval(0, circle.IsValid ? end : 0);
  }

  public Plane Plane { get; set; }
  public double Radius { get; set; }
  public Interval AngleDomain { get; set; }
  public double Angle { get => AngleDomain.Length; set => AngleDomain = new Interval(AngleDomain.T0, AngleDomain.T0 + value); }
  public double AngleDegrees => RhinoMath.ToDegrees(Angle);
  public double StartAngle => AngleDomain.T0;
  public double EndAngle => AngleDomain.T1;
  public Point3d Center => Plane.Origin;
  public double Diameter => 2 * Radius;
  public double Length => Math.Abs(Angle * Radius);
  public bool IsValid => new Circle(Plane, Radius).IsValid && Angle > RhinoMath.ZeroTolerance && Angle <= RhinoMath.TwoPI + RhinoMath.ZeroTolerance;
  public bool IsCircle => Math.Abs(Math.Abs(Angle) - RhinoMath.TwoPI) <= RhinoMath.ZeroTolerance;
  public Point3d StartPoint => PointAt(StartAngle);
  public Point3d MidPoint => PointAt(AngleDomain.Mid);
  public Point3d EndPoint => PointAt(EndAngle);
  public Point3d PointAt(double t) => new Circle(Plane, Radius).PointAt(t);
  public Vector3d TangentAt(double t) => new Circle(Plane, Radius).TangentAt(t);

  public double ClosestParameter(Point3d testPoint)
  {
    new Circle(Plane, Radius).ClosestParameter(testPoint, out double t);
    t = StartAngle + ((t - StartAngle) % RhinoMath.TwoPI + RhinoMath.TwoPI) % RhinoMath.TwoPI;
    if (t <= EndAngle) return t;
    return testPoint.DistanceTo(StartPoint) <= testPoint.DistanceTo(EndPoint) ? StartAngle : EndAngle;
  }

  public Point3d ClosestPoint(Point3d testPoint) => PointAt(ClosestParameter(testPoint));
}
