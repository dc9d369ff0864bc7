// Stand-in for RhinoCommon (the CAD program's API): an arc's exact NURBS form.

namespace Rhino.Geometry;

public partial struct Arc
{
  public NurbsCurve ToNurbsCurve() => IsValid ? RationalArc(Plane, Radius, AngleDomain.Min, AngleDomain.Max) : null;

  // Rational quadratic pieces of at most 90 degrees; the knots are the angles.
  internal static NurbsCurve RationalArc(Plane plane, double radius, double a0, double a1)
  {
    var n = Math.Max(1, (int)Math.Ceiling((a1 - a0) / (Math.PI / 2) - 1e-9));
    var step = (a1 - a0) / n;
    var w = Math.Cos(step / 2);
    Point3d At(double a, double r) => plane.Origin + plane.XAxis * (r * Math.Cos(a)) + plane.YAxis * (r * Math.Sin(a));
    var points = new List<Point3d> { At(a0, radius) };
    var weights = new List<double> { 1 };
    var knots = new List<double> { a0, a0 };
    for (int i = 0; i < n; i++)
    {
      var a = a0 + step * i;
      points.Add(At(a + step / 2, radius / w));
      points.Add(At(a + step, radius));
      weights.AddRange(new[] { w, 1 });
      knots.AddRange(new[] { a + step, a + step });
    }
    return new NurbsCurve(2, points.ToArray(), weights.ToArray(), knots.ToArray());
  }
}
