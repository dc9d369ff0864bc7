// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.
using System.Text.Json.Nodes;

namespace Rhino.Geometry;

// Control points with weights; knots in the API's convention (points + degree - 1 of them).
public partial class NurbsCurve : Rhino.Geometry.Curve
{
  readonly int _degree;
  readonly Point3d[] _points;
  readonly double[] _weights;
  double[] _knots;

  internal NurbsCurve(int degree, Point3d[] points, double[] weights, double[] knots)
  {
    _degree = degree;
    _points = points;
    _weights = weights ?? points.Select(_ => 1.0).ToArray();
    _knots = knots ?? ClampedKnots(points.Length, degree);
  }

  static double[] ClampedKnots(int n, int d) => Enumerable.Range(0, n + d - 1).Select(i => (double)Math.Clamp(i - d + 1, 0, n - d)).ToArray();

  internal static NurbsCurve Create(bool periodic, int degree, List<Point3d> points, List<double> weights)
  {
    weights ??= points.Select(_ => 1.0).ToList();
    if (periodic && points.Count > 2 && points[0].DistanceTo(points[^1]) <= 1e-12)
    {
      points.RemoveAt(points.Count - 1);
      weights.RemoveAt(weights.Count - 1);
    }
    degree = Math.Min(degree, points.Count - 1);
    if (degree < 1) return null;
    if (!periodic) return new NurbsCurve(degree, points.ToArray(), weights.ToArray(), null);
    // Periodic: the first degree points repeat at the end over uniform knots.
    points.AddRange(points.Take(degree).ToList());
    weights.AddRange(weights.Take(degree).ToList());
    var knots = Enumerable.Range(0, points.Count + degree - 1).Select(i => (double)(i - degree + 1)).ToArray();
    return new NurbsCurve(degree, points.ToArray(), weights.ToArray(), knots);
  }

  public override Interval Domain { get => new(_knots[_degree - 1], _knots[_points.Length - 1]); }

  // Rational de Boor on homogeneous points.
  public override Point3d PointAt(double t)
  {
    int d = _degree, n = _points.Length;
    t = Math.Clamp(t, _knots[d - 1], _knots[n - 1]);
    int s = d - 1;
    while (s < n - 2 && t >= _knots[s + 1]) s++;
    var h = new double[d + 1, 4];
    for (int i = 0; i <= d; i++)
    {
      var (p, w) = (_points[s - d + 1 + i], _weights[s - d + 1 + i]);
      (h[i, 0], h[i, 1], h[i, 2], h[i, 3]) = (p.X * w, p.Y * w, p.Z * w, w);
    }
    for (int r = 1; r <= d; r++)
      for (int i = d; i >= r; i--)
      {
        int j = s - d + 1 + i;
        var a = (t - _knots[j - 1]) / (_knots[j + d - r] - _knots[j - 1]);
        for (int c = 0; c < 4; c++) h[i, c] = (1 - a) * h[i - 1, c] + a * h[i, c];
      }
    return new Point3d(h[d, 0] / h[d, 3], h[d, 1] / h[d, 3], h[d, 2] / h[d, 3]);
  }

  double[] Breaks() => _knots.Skip(_degree - 1).Take(_points.Length - _degree + 1).Distinct().ToArray();
  public override int SpanCount { get => Breaks().Length - 1; }
  internal override bool IsPiecewiseLinear { get => _degree == 1; }
  internal override IEnumerable<double> SampleParameters()
  {
    var b = Breaks();
    int m = _degree == 1 ? 1 : Math.Clamp(4096 / Math.Max(1, b.Length - 1), 8, 128);
    for (int i = 0; i + 1 < b.Length; i++)
      for (int k = 0; k < m; k++) yield return b[i] + (b[i + 1] - b[i]) * k / m;
    yield return b[^1];
  }

  public override GeometryBase Duplicate() => new NurbsCurve(_degree, (Point3d[])_points.Clone(), (double[])_weights.Clone(), (double[])_knots.Clone());
  internal override bool ApplyMap(Func<Point3d, Point3d> map)
  {
    for (int i = 0; i < _points.Length; i++) _points[i] = map(_points[i]);
    Changed();
    return true;
  }
  /// <summary>
  /// The knots are mirrored about the domain's midpoint, so the domain stays the same interval: [0,
  /// 2] stays [0, 2] here. Rhino's Reverse negates the parameters instead, so the same curve would
  /// get the domain [-2, 0].
  /// </summary>
  internal override bool Reverse()
  {
    var sum = Domain.Min + Domain.Max;
    Array.Reverse(_points);
    Array.Reverse(_weights);
    _knots = _knots.Reverse().Select(k => sum - k).ToArray();
    Changed();
    return true;
  }
  internal override bool CheckValid() =>
    _degree >= 1 && _points.Length > _degree && _knots.Length == _points.Length + _degree - 1 && _weights.All(w => w > 0) &&
    _knots.Zip(_knots.Skip(1)).All(k => k.First <= k.Second) && base.CheckValid();

  // {"type":"NurbsCurve","degree":d,"points":[[x,y,z(,w)]...],"knots":[...]}; without knots they are
  // clamped uniform, or periodic when "closed" is true.
  internal override JsonObject ToJsonNode() => new()
  {
    ["type"] = "NurbsCurve",
    ["degree"] = _degree,
    ["points"] = new JsonArray(_points.Select((p, i) => (JsonNode)(_weights[i] == 1 ? JsonPoint(p) : new JsonArray(p.X, p.Y, p.Z, _weights[i]))).ToArray()),
    ["knots"] = new JsonArray(_knots.Select(k => (JsonNode)k).ToArray()),
  };
  internal static new NurbsCurve FromJsonNode(JsonObject node)
  {
    var nodes = node["points"].AsArray();
    var points = nodes.Select(PointFromJson).ToList();
    var weights = nodes.Select(p => p.AsArray().Count > 3 ? (double)p[3] : 1.0).ToList();
    var degree = (int)node["degree"];
    if (node["knots"] is JsonArray k) return new NurbsCurve(degree, points.ToArray(), weights.ToArray(), k.Select(x => (double)x).ToArray());
    return Create((bool?)node["closed"] ?? false, degree, points, weights);
  }
}
