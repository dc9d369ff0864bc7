// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

// Subclasses give Domain, PointAt and their own data; the rest works from a fine polyline of the
// curve (exact for piecewise linear curves), cached until the curve changes.
public partial class Curve : Rhino.Geometry.GeometryBase
{
  double[] _ts, _cum;
  Point3d[] _ps;

  public virtual Interval Domain { get => throw new NotSupportedException($"{GetType().Name} has no domain."); }
  public virtual Point3d PointAt(double t) => throw new NotSupportedException($"{GetType().Name} cannot be evaluated.");
  public virtual bool IsClosed { get => PointAtStart.DistanceTo(PointAtEnd) <= 1e-8; }
  public virtual int SpanCount { get => 1; }
  public Point3d PointAtEnd { get => PointAt(Domain.Max); }
  public Point3d PointAtStart { get => PointAt(Domain.Min); }
  public Curve DuplicateCurve() => (Curve)Duplicate();

  // The parameters of the fine polyline; a piecewise linear curve gives exactly its corners.
  internal virtual IEnumerable<double> SampleParameters()
  {
    var d = Domain;
    return Enumerable.Range(0, 513).Select(i => d.ParameterAt(i / 512.0));
  }
  internal virtual bool IsPiecewiseLinear { get => false; }
  // Moves every defining point through map, in place; false where the curve cannot.
  internal virtual bool ApplyMap(Func<Point3d, Point3d> map) => false;
  internal virtual bool Reverse() => false;
  internal virtual Vector3d TangentAt(double t)
  {
    var v = Surface.Difference(PointAt, t, Domain);
    v.Unitize();
    return v;
  }
  internal override bool ApplyTransform(Transform xform) => ApplyMap(p => { p.Transform(xform); return p; });
  internal override void Changed() => _ts = null;
  internal override BoundingBox ComputeBoundingBox() => new(Samples);
  internal override bool CheckValid() => Domain.Length > 0 && GetLength() > 0;

  internal Point3d[] Samples { get { Sample(); return _ps; } }
  void Sample()
  {
    if (_ts != null) return;
    var ts = SampleParameters().ToArray();
    var ps = ts.Select(PointAt).ToArray();
    if (ps.Length > 1 && IsClosed) ps[^1] = ps[0];
    var cum = new double[ps.Length];
    for (int i = 1; i < ps.Length; i++) cum[i] = cum[i - 1] + ps[i - 1].DistanceTo(ps[i]);
    (_ps, _cum, _ts) = (ps, cum, ts);
  }

  /// <summary>
  /// Measured along the 513-point sampled polyline, so a curved curve gets a length a little short
  /// of its true arc length, which RhinoCommon computes to a tight tolerance; piecewise linear
  /// curves come out exact.
  /// </summary>
  public double GetLength() { Sample(); return _cum[^1]; }

  /// <summary>
  /// Lengths map to parameters along the same sampled polyline, interpolating linearly inside a
  /// segment, so on a curved curve t lands near, not exactly at, the arc-length point RhinoCommon
  /// gives.
  /// </summary>
  public bool LengthParameter(double segmentLength, out double t)
  {
    Sample();
    var total = _cum[^1];
    t = _ts[0];
    var slack = 1e-9 * (1 + total);
    if (segmentLength < -slack || segmentLength > total + slack) return false;
    var s = Math.Clamp(segmentLength, 0, total);
    var i = Array.BinarySearch(_cum, s);
    if (i >= 0) { t = _ts[i]; return true; }
    i = ~i;
    t = _ts[i - 1] + (_ts[i] - _ts[i - 1]) * (s - _cum[i - 1]) / (_cum[i] - _cum[i - 1]);
    return true;
  }

  // The fraction along segment ab of its point nearest p, and their squared distance.
  internal static (double f, double d2) Nearest(Point3d a, Point3d b, Point3d p)
  {
    var v = b - a;
    var l2 = v * v;
    var f = l2 > 0 ? Math.Clamp((p - a) * v / l2, 0, 1) : 0;
    return (f, (a + v * f).DistanceToSquared(p));
  }

  public bool ClosestPoint(Point3d testPoint, out double t)
  {
    Sample();
    t = _ts[0];
    if (_ps.Length < 2) return true;
    int best = 0;
    double bestF = 0, bestD = double.MaxValue;
    for (int i = 0; i + 1 < _ps.Length; i++)
    {
      var (f, d2) = Nearest(_ps[i], _ps[i + 1], testPoint);
      if (d2 < bestD) (best, bestF, bestD) = (i, f, d2);
    }
    t = _ts[best] + (_ts[best + 1] - _ts[best]) * bestF;
    if (IsPiecewiseLinear) return true;
    // Golden-section search for the exact closest parameter around the polyline's guess.
    double a = _ts[Math.Max(0, best - 1)], b = _ts[Math.Min(_ts.Length - 1, best + 2)], g = (Math.Sqrt(5) - 1) / 2;
    double Dist(double u) => PointAt(u).DistanceToSquared(testPoint);
    for (int k = 0; k < 60 && b - a > 1e-14 * (1 + Math.Abs(a)); k++)
    {
      double c = b - g * (b - a), e = a + g * (b - a);
      if (Dist(c) < Dist(e)) b = e; else a = c;
    }
    if (Dist((a + b) / 2) < Dist(t)) t = (a + b) / 2;
    return true;
  }

  public PointContainment Contains(Point3d testPoint, Plane plane, double tolerance)
  {
    if (!IsClosed) return PointContainment.Unset;
    Point2d Uv(Point3d q) { var d = q - plane.Origin; return new Point2d(d * plane.XAxis, d * plane.YAxis); }
    var p = Uv(testPoint);
    return InPolygon(Samples.Select(Uv).ToArray(), p.X, p.Y, tolerance);
  }

  // Even-odd containment in a closed polygon, Coincident within the tolerance of a side.
  internal static PointContainment InPolygon(IList<Point2d> poly, double x, double y, double tolerance)
  {
    var inside = false;
    for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
    {
      var (a, b) = (poly[j], poly[i]);
      if (Nearest(new Point3d(a.X, a.Y, 0), new Point3d(b.X, b.Y, 0), new Point3d(x, y, 0)).d2 <= tolerance * tolerance) return PointContainment.Coincident;
      if ((a.Y > y) != (b.Y > y) && x < a.X + (y - a.Y) * (b.X - a.X) / (b.Y - a.Y)) inside = !inside;
    }
    return inside ? PointContainment.Inside : PointContainment.Outside;
  }

  double Tiny { get => 1e-9 * Math.Max(1, ComputeBoundingBox().Diagonal.Length); }

  public bool IsPlanar() => IsPlanar(Tiny);
  public bool IsPlanar(double tolerance) => TryGetPlane(out _, tolerance);

  public bool TryGetPlane(out Plane plane, double tolerance)
  {
    plane = Plane.Unset;
    var ps = Samples;
    var a = ps[0];
    var x = ps.MaxBy(p => p.DistanceToSquared(a)) - a;
    if (!x.Unitize()) return false;
    var c = ps.MaxBy(p => Vector3d.CrossProduct(x, p - a).SquareLength);
    var n = Vector3d.CrossProduct(x, c - a);
    var origin = a;
    double Off(Point3d o, Vector3d u) => ps.Max(p => Math.Abs((p - o) * u));
    if (n.Length <= tolerance)
    {
      // A straight curve lies in many planes: the one nearest to level.
      var up = Math.Abs(x.Z) < 0.9 ? Vector3d.ZAxis : Vector3d.XAxis;
      n = up - x * (up * x);
      n.Unitize();
    }
    else
    {
      n.Unitize();
      if (Off(a, n) > tolerance)
      {
        if (Plane.FitPlaneToPoints(ps, out var fit) != PlaneFitResult.Success || Off(fit.Origin, fit.ZAxis) > tolerance)
          return false;
        n = fit.ZAxis;
        n.Unitize();
        origin = fit.ClosestPoint(a);
      }
    }
    // The frame faces up and keeps its X axis as near the world's as the plane allows.
    if (n.Z < 0 || n.Z == 0 && (n.Y < 0 || n.Y == 0 && n.X < 0)) n = -n;
    x = Vector3d.XAxis - n * n.X;
    if (!x.Unitize()) x = Vector3d.YAxis;
    plane = new Plane(origin, x, Vector3d.CrossProduct(n, x));
    return true;
  }

  public bool TryGetPolyline(out Polyline polyline)
  {
    polyline = IsPiecewiseLinear ? new Polyline(Samples) : null;
    return polyline != null;
  }

  /// <summary>
  /// Deviation and angle are checked only against the sampled points, not the exact curve, unlike
  /// RhinoCommon, which measures against the curve itself.
  /// </summary>
  public PolylineCurve ToPolyline(double tolerance, double angleTolerance, double minimumLength, double maximumLength)
  {
    Sample();
    var ps = _ps;
    if (ps.Length < 2) return null;
    tolerance = Math.Max(tolerance, Tiny);
    bool Fits(int i, int k)
    {
      var chord = ps[k] - ps[i];
      if (chord.Length < minimumLength) return true;
      for (int m = i + 1; m < k; m++)
        if (Nearest(ps[i], ps[k], ps[m]).d2 > tolerance * tolerance) return false;
      if (angleTolerance > 0)
        for (int m = i; m < k; m++)
          if (ps[m + 1].DistanceTo(ps[m]) > 0 && Vector3d.VectorAngle(ps[m + 1] - ps[m], chord) > angleTolerance) return false;
      return true;
    }
    var result = new List<Point3d> { ps[0] };
    for (int i = 0; i + 1 < ps.Length;)
    {
      var j = i + 1;
      while (j + 1 < ps.Length && Fits(i, j + 1)) j++;
      // Chords longer than the maximum are cut at equal lengths along the curve.
      var arc = _cum[j] - _cum[i];
      var pieces = maximumLength > 0 ? (int)Math.Ceiling(arc / maximumLength) : 1;
      for (int m = 1; m < pieces; m++)
      {
        var s = _cum[i] + arc * m / pieces;
        var b = Array.BinarySearch(_cum, s);
        var k = Math.Clamp(b >= 0 ? b : ~b, i + 1, j);
        var f = _cum[k] > _cum[k - 1] ? (s - _cum[k - 1]) / (_cum[k] - _cum[k - 1]) : 0;
        result.Add(ps[k - 1] + (ps[k] - ps[k - 1]) * f);
      }
      result.Add(ps[j]);
      i = j;
    }
    return new PolylineCurve(result);
  }

  public Curve Extend(CurveEnd side, double length, CurveExtensionStyle style)
  {
    if (IsClosed || length <= 0) return null;
    var d = Domain;
    var parts = new List<Curve>();
    if (side is CurveEnd.Start or CurveEnd.Both)
      parts.Add(new LineCurve(PointAtStart - TangentAt(d.Min) * length, PointAtStart));
    parts.Add(DuplicateCurve());
    if (side is CurveEnd.End or CurveEnd.Both)
      parts.Add(new LineCurve(PointAtEnd, PointAtEnd + TangentAt(d.Max) * length));
    return new PolyCurve(parts);
  }

  public static Curve ProjectToPlane(Curve curve, Plane plane)
  {
    if (curve == null || !plane.IsValid) return null;
    var copy = curve.DuplicateCurve();
    // A curve type that cannot move its own points comes back as a polyline through its projected
    // samples, where RhinoCommon returns the exactly projected curve.
    return copy.ApplyMap(plane.ClosestPoint) ? copy : new PolylineCurve(curve.Samples.Select(plane.ClosestPoint));
  }

  public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves, double joinTolerance) => JoinCurves(inputCurves, joinTolerance, false);

  // Chains curves whose ends meet within the tolerance, reversing pieces unless told not to.
  public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves, double joinTolerance, bool preserveDirection)
  {
    var left = inputCurves.Where(c => c != null).Select(c => c.DuplicateCurve()).ToList();
    var result = new List<Curve>();
    bool Near(Point3d p, Point3d q) => p.DistanceTo(q) <= joinTolerance;
    while (left.Count > 0)
    {
      var chain = new List<Curve> { left[0] };
      left.RemoveAt(0);
      bool Closed() => chain[0].IsClosed || chain.Count > 1 && Near(chain[^1].PointAtEnd, chain[0].PointAtStart);
      for (var grown = true; grown && !Closed();)
      {
        grown = false;
        var (start, end) = (chain[0].PointAtStart, chain[^1].PointAtEnd);
        for (int i = 0; i < left.Count && !grown; i++)
        {
          var c = left[i];
          var (s, e) = (c.PointAtStart, c.PointAtEnd);
          var flip = !preserveDirection && !Near(s, end) && !Near(e, start);
          if (flip ? Near(e, end) : Near(s, end)) { if (flip) c.Reverse(); chain.Add(c); grown = true; }
          else if (flip ? Near(s, start) : Near(e, start)) { if (flip) c.Reverse(); chain.Insert(0, c); grown = true; }
          if (grown) left.RemoveAt(i);
        }
      }
      result.Add(chain.Count == 1 ? chain[0] : new PolyCurve(chain, Closed()));
    }
    return result.ToArray();
  }
}
