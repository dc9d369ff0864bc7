// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

public partial struct Arc
{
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
  public bool IsValid => new Circle(Plane, Radius).IsValid && Angle > RhinoMath.ZeroTolerance && Angle <= RhinoMath.TwoPI + RhinoMath.ZeroTolerance;
}
