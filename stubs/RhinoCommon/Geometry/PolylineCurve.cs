// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.
using System.Text.Json.Nodes;

namespace Rhino.Geometry;

// Straight segments through its points; point i sits at parameter i.
public partial class PolylineCurve : Rhino.Geometry.Curve
{
  Point3d[] _points;

  public PolylineCurve(IEnumerable<Point3d> points) { _points = points.ToArray(); }
  public Polyline ToPolyline() => new(_points);

  public override Interval Domain { get => new(0, Math.Max(0, _points.Length - 1)); }
  public override Point3d PointAt(double t)
  {
    if (_points.Length < 2) return _points.Length == 1 ? _points[0] : Point3d.Unset;
    t = Math.Clamp(t, 0, _points.Length - 1);
    var i = Math.Min((int)t, _points.Length - 2);
    return _points[i] + (_points[i + 1] - _points[i]) * (t - i);
  }
  public override bool IsClosed { get => _points.Length > 2 && base.IsClosed; }
  public override int SpanCount { get => Math.Max(0, _points.Length - 1); }
  public override GeometryBase Duplicate() => new PolylineCurve(_points);
  internal override bool IsPiecewiseLinear { get => true; }
  internal override IEnumerable<double> SampleParameters() => Enumerable.Range(0, Math.Max(1, _points.Length)).Select(i => (double)i);
  internal override bool ApplyMap(Func<Point3d, Point3d> map)
  {
    _points = _points.Select(map).ToArray();
    Changed();
    return true;
  }
  internal override bool Reverse()
  {
    Array.Reverse(_points);
    Changed();
    return true;
  }

  internal override JsonObject ToJsonNode() => new() { ["type"] = "PolylineCurve", ["points"] = JsonPoints(_points) };
  internal static new PolylineCurve FromJsonNode(JsonObject node) => new(PointsFromJson(node["points"]));
}
