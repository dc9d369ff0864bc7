// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.
using System.Text.Json.Nodes;

namespace Rhino.Geometry;

// A curve turned about an axis: u is the angle in radians, v the curve's parameter.
public partial class RevSurface : Rhino.Geometry.Surface
{
  Curve _curve;
  Line _axis;
  Interval _angle, _v;

  RevSurface(Curve curve, Line axis, Interval angle, Interval v) => (_curve, _axis, _angle, _v) = (curve, axis, angle, v);

  public static RevSurface Create(Curve revoluteCurve, Line axisOfRevolution, double startAngleRadians, double endAngleRadians)
  {
    if (revoluteCurve == null || !(axisOfRevolution.Length > 0) || startAngleRadians == endAngleRadians) return null;
    var c = revoluteCurve.DuplicateCurve();
    return new RevSurface(c, axisOfRevolution, new Interval(Math.Min(startAngleRadians, endAngleRadians), Math.Max(startAngleRadians, endAngleRadians)), c.Domain);
  }

  // A unit vector square to d; the x axis for the z axis.
  internal static Vector3d Across(Vector3d d)
  {
    var x = Vector3d.CrossProduct(Vector3d.YAxis, d);
    if (!x.Unitize()) { x = Vector3d.CrossProduct(d, Vector3d.ZAxis); x.Unitize(); }
    return x;
  }

  static RevSurface Full(Curve profile, Point3d from, Point3d to) => Create(profile, new Line(from, to), 0, 2 * Math.PI);

  public static RevSurface CreateFromSphere(Sphere sphere)
  {
    var (c, r) = (sphere.Center, sphere.Radius);
    var d = sphere.NorthPole - c;
    if (!d.Unitize()) return null;
    var (s, n) = (c - d * r, c + d * r);
    return Full(new Arc(s, c + Across(d) * r, n).ToNurbsCurve(), s, n);
  }

  public static RevSurface CreateFromCylinder(Cylinder cylinder)
  {
    var p = cylinder.BasePlane;
    Point3d a = p.Origin + p.ZAxis * cylinder.Height1, b = p.Origin + p.ZAxis * cylinder.Height2;
    var x = p.XAxis * cylinder.Radius;
    return Full(new LineCurve(a + x, b + x), a, b);
  }

  public static RevSurface CreateFromCone(Cone cone)
  {
    var p = cone.Plane;
    var b = p.Origin + p.ZAxis * cone.Height;
    return Full(new LineCurve(b + p.XAxis * cone.Radius, p.Origin), p.Origin, b);
  }

  public static RevSurface CreateFromTorus(Torus torus)
  {
    var p = torus.Plane;
    var meridian = new Plane(p.Origin + p.XAxis * torus.MajorRadius, p.XAxis, p.ZAxis);
    return Full(new Circle(meridian, torus.MinorRadius).ToNurbsCurve(), p.Origin, p.Origin + p.ZAxis);
  }

  public Interval Angle { get => _angle; }
  public Line Axis { get => _axis; }
  public Curve Curve { get => _curve; }

  public override Interval Domain(int direction) => direction == 0 ? _angle : _v;

  internal static Point3d Turn(Point3d p, Line axis, double angle)
  {
    var d = axis.Direction;
    d.Unitize();
    var w = p - axis.From;
    var h = d * (w * d);
    var r = w - h;
    return axis.From + h + r * Math.Cos(angle) + Vector3d.CrossProduct(d, r) * Math.Sin(angle);
  }

  public override Point3d PointAt(double u, double v) => Turn(_curve.PointAt(v), _axis, u);

  internal override bool RevolutionAxis(out Line axis)
  {
    axis = _axis;
    return true;
  }

  internal Curve Meridian(double angle)
  {
    var c = _curve.DuplicateCurve();
    c.Transform(Rhino.Geometry.Transform.Rotation(angle, _axis.Direction, _axis.From));
    return c;
  }

  // The turned curve along the sides at either angle, and circles (or arcs) along the other two.
  internal override Curve SideCurve(int side)
  {
    if (side % 2 == 1) return _v.Min == _curve.Domain.Min && _v.Max == _curve.Domain.Max ? Meridian(side == 1 ? _angle.Max : _angle.Min) : null;
    var p = _curve.PointAt(side == 0 ? _v.Min : _v.Max);
    var foot = _axis.ClosestPoint(p, false);
    var x = Turn(p, _axis, _angle.Min) - foot;
    double r = x.Length;
    if (r <= 1e-12 * (1 + _axis.Length)) return null;
    if (_angle.Length < 2 * Math.PI - 1e-9) return new Arc(Turn(p, _axis, _angle.Min), Turn(p, _axis, _angle.ParameterAt(0.5)), Turn(p, _axis, _angle.Max)).ToNurbsCurve();
    var d = _axis.Direction;
    d.Unitize();
    x.Unitize();
    return new Circle(new Plane(foot, x, Vector3d.CrossProduct(d, x)), r).ToNurbsCurve();
  }

  internal override Surface Shrunk(Interval u, Interval v) => new RevSurface(_curve, _axis, u, v);

  public override GeometryBase Duplicate() => new RevSurface(_curve.DuplicateCurve(), _axis, _angle, _v);

  internal override bool ApplyTransform(Transform xform)
  {
    Point3d a = _axis.From, b = _axis.To;
    a.Transform(xform);
    b.Transform(xform);
    _axis = new Line(a, b);
    return _curve.Transform(xform);
  }

  internal override JsonObject ToJsonNode() => new()
  {
    ["type"] = "RevSurface", ["curve"] = _curve.ToJsonNode(),
    ["axis"] = new JsonArray(JsonPoint(_axis.From), JsonPoint(_axis.To)), ["angle"] = new JsonArray(_angle.Min, _angle.Max),
  };

  // The angle may be left out for a full turn.
  internal static new RevSurface FromJsonNode(JsonObject node)
  {
    var a = node["angle"]?.AsArray();
    return Create((Curve)CommonObject.FromJsonNode(node["curve"].AsObject()), new Line(PointFromJson(node["axis"][0]), PointFromJson(node["axis"][1])),
      a == null ? 0 : (double)a[0], a == null ? 2 * Math.PI : (double)a[1]);
  }
}
