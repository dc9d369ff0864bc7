// Stand-in for RhinoCommon (the CAD program's API): curves joined end to end, as Extend and JoinCurves give them.
using System.Text.Json.Nodes;

namespace Rhino.Geometry;

internal sealed class PolyCurve : Curve
{
  readonly List<Curve> _segments = new();
  double[] _starts;
  readonly bool _closed;

  internal PolyCurve(IEnumerable<Curve> segments, bool closed = false)
  {
    foreach (var s in segments)
      if (s is PolyCurve p) _segments.AddRange(p._segments); else _segments.Add(s);
    _closed = closed;
    Reindex();
  }

  void Reindex()
  {
    _starts = new double[_segments.Count + 1];
    for (int i = 0; i < _segments.Count; i++) _starts[i + 1] = _starts[i] + _segments[i].Domain.Length;
  }

  public override Interval Domain { get => new(0, _starts[^1]); }
  public override Point3d PointAt(double t)
  {
    var i = Array.BinarySearch(_starts, t);
    i = Math.Clamp(i >= 0 ? i : ~i - 1, 0, _segments.Count - 1);
    var s = _segments[i];
    return s.PointAt(s.Domain.Min + t - _starts[i]);
  }
  /// <summary>
  /// A PolyCurve built with closed set counts as closed whatever its end points are, while
  /// RhinoCommon's PolyCurve.IsClosed depends on the geometry alone.
  /// </summary>
  public override bool IsClosed { get => _closed || base.IsClosed; }
  public override int SpanCount { get => _segments.Sum(s => s.SpanCount); }
  public override GeometryBase Duplicate() => new PolyCurve(_segments.Select(s => s.DuplicateCurve()), _closed);

  internal override bool IsPiecewiseLinear { get => _segments.All(s => s.IsPiecewiseLinear); }
  internal override IEnumerable<double> SampleParameters() =>
    _segments.SelectMany((s, i) => s.SampleParameters().Skip(i > 0 ? 1 : 0).Select(t => _starts[i] + t - s.Domain.Min));
  internal override bool ApplyMap(Func<Point3d, Point3d> map)
  {
    var done = _segments.Aggregate(true, (ok, s) => s.ApplyMap(map) && ok);
    Changed();
    return done;
  }
  internal override bool ApplyTransform(Transform xform) => _segments.Aggregate(true, (ok, s) => s.Transform(xform) && ok);
  internal override bool Reverse()
  {
    _segments.Reverse();
    var done = _segments.Aggregate(true, (ok, s) => s.Reverse() && ok);
    Reindex();
    Changed();
    return done;
  }
  internal override JsonObject ToJsonNode()
  {
    var o = new JsonObject { ["type"] = "PolyCurve", ["segments"] = new JsonArray(_segments.Select(s => (JsonNode)s.ToJsonNode()).ToArray()) };
    if (_closed) o["closed"] = true;
    return o;
  }
  internal static new PolyCurve FromJsonNode(JsonObject node) =>
    new(node["segments"].AsArray().Select(s => (Curve)CommonObject.FromJsonNode(s.AsObject())), (bool?)node["closed"] ?? false);
}
