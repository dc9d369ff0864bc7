// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.
using System.Text.Json.Nodes;

namespace Rhino.Geometry;

// A straight segment over the domain [0, its length when made].
public partial class LineCurve : Rhino.Geometry.Curve
{
  Point3d _from, _to;
  readonly double _length;

  public LineCurve(Line line) : this(line.From, line.To) { }
  public LineCurve(Point3d from, Point3d to) { (_from, _to, _length) = (from, to, from.DistanceTo(to)); }

  /// <summary>
  /// A zero-length segment gets the empty domain [0, 0] here, while RhinoCommon gives such a line
  /// curve the domain [0, 1].
  /// </summary>
  public override Interval Domain { get => new(0, _length); }
  public override Point3d PointAt(double t) => _length > 0 ? _from + (_to - _from) * (t / _length) : _from;
  public override bool IsClosed { get => false; }
  public override GeometryBase Duplicate() => new LineCurve(_from, _to);
  internal override bool IsPiecewiseLinear { get => true; }
  internal override IEnumerable<double> SampleParameters() => new[] { 0, _length };
  internal override Vector3d TangentAt(double t)
  {
    var v = _to - _from;
    v.Unitize();
    return v;
  }
  internal override bool ApplyMap(Func<Point3d, Point3d> map)
  {
    (_from, _to) = (map(_from), map(_to));
    Changed();
    return true;
  }
  internal override bool Reverse()
  {
    (_from, _to) = (_to, _from);
    Changed();
    return true;
  }

  internal override JsonObject ToJsonNode() => new() { ["type"] = "LineCurve", ["from"] = JsonPoint(_from), ["to"] = JsonPoint(_to) };
  internal static new LineCurve FromJsonNode(JsonObject node) => new(PointFromJson(node["from"]), PointFromJson(node["to"]));
}
