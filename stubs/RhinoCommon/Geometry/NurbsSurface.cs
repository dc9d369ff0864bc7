// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.
using System.Text.Json.Nodes;

namespace Rhino.Geometry;

// A rational tensor-product B-spline: control points (with weights) indexed [u, v], and full knot
// vectors (count + degree + 1 knots) in each direction.
public partial class NurbsSurface : Rhino.Geometry.Surface
{
  internal int DegreeU, DegreeV;
  internal Point3d[,] Points;
  internal double[,] Weights;
  internal double[] KnotsU, KnotsV;

  internal int CountU => Points.GetLength(0);
  internal int CountV => Points.GetLength(1);

  internal NurbsSurface(int degreeU, int degreeV, Point3d[,] points, double[,] weights, double[] knotsU, double[] knotsV)
  {
    (DegreeU, DegreeV, Points, KnotsU, KnotsV) = (degreeU, degreeV, points, knotsU, knotsV);
    Weights = weights ?? new double[points.GetLength(0), points.GetLength(1)];
    if (weights == null)
      for (int i = 0; i < CountU; i++)
        for (int j = 0; j < CountV; j++) Weights[i, j] = 1;
  }

  // Clamped knots, uniform over the interval.
  internal static double[] Clamped(int count, int degree, Interval d) => Enumerable.Range(0, count + degree + 1)
    .Select(i => d.ParameterAt(Math.Clamp(i - degree, 0, count - degree) / (double)(count - degree))).ToArray();

  // The plane patch over a rectangle of the plane's coordinates: (u, v) is the point's plane coordinates.
  internal static NurbsSurface Patch(Plane plane, Interval x, Interval y)
  {
    var ps = new Point3d[2, 2];
    for (int i = 0; i < 2; i++)
      for (int j = 0; j < 2; j++) ps[i, j] = plane.PointAt(i == 0 ? x.Min : x.Max, j == 0 ? y.Min : y.Max);
    return new NurbsSurface(1, 1, ps, null, Clamped(2, 1, x), Clamped(2, 1, y));
  }

  // The bilinear net through a grid of the surface's points, with the same parameters.
  internal static NurbsSurface Through(Surface s, int nu, int nv)
  {
    Interval a = s.Domain(0), b = s.Domain(1);
    var ps = new Point3d[nu + 1, nv + 1];
    for (int i = 0; i <= nu; i++)
      for (int j = 0; j <= nv; j++) ps[i, j] = s.At((double)i / nu, (double)j / nv);
    return new NurbsSurface(1, 1, ps, null, Clamped(nu + 1, 1, a), Clamped(nv + 1, 1, b));
  }

  public override Interval Domain(int direction) => direction == 0
    ? new Interval(KnotsU[DegreeU], KnotsU[CountU]) : new Interval(KnotsV[DegreeV], KnotsV[CountV]);

  static int Span(double[] k, int p, int n, double t)
  {
    if (t >= k[n]) return n - 1;
    if (t <= k[p]) return p;
    int lo = p, hi = n;
    while (hi - lo > 1)
    {
      int mid = (lo + hi) / 2;
      if (t < k[mid]) hi = mid; else lo = mid;
    }
    return lo;
  }

  // The p + 1 basis functions not zero on the span.
  static double[] Basis(double[] k, int p, int span, double t)
  {
    var (n, left, right) = (new double[p + 1], new double[p + 1], new double[p + 1]);
    n[0] = 1;
    for (int j = 1; j <= p; j++)
    {
      left[j] = t - k[span + 1 - j];
      right[j] = k[span + j] - t;
      double saved = 0;
      for (int r = 0; r < j; r++)
      {
        double tmp = n[r] / (right[r + 1] + left[j - r]);
        n[r] = saved + right[r + 1] * tmp;
        saved = left[j - r] * tmp;
      }
      n[j] = saved;
    }
    return n;
  }

  public override Point3d PointAt(double u, double v)
  {
    int su = Span(KnotsU, DegreeU, CountU, u), sv = Span(KnotsV, DegreeV, CountV, v);
    double[] nu = Basis(KnotsU, DegreeU, su, u), nv = Basis(KnotsV, DegreeV, sv, v);
    double x = 0, y = 0, z = 0, w = 0;
    for (int i = 0; i <= DegreeU; i++)
      for (int j = 0; j <= DegreeV; j++)
      {
        int a = su - DegreeU + i, b = sv - DegreeV + j;
        double f = nu[i] * nv[j] * Weights[a, b];
        var p = Points[a, b];
        (x, y, z, w) = (x + f * p.X, y + f * p.Y, z + f * p.Z, w + f);
      }
    return new Point3d(x / w, y / w, z / w);
  }

  internal bool IsPlanePatch
  {
    get
    {
      if (DegreeU != 1 || DegreeV != 1 || CountU != 2 || CountV != 2) return false;
      var twist = Points[1, 1] - Points[1, 0] - (Points[0, 1] - Points[0, 0]);
      return twist.Length <= 1e-9 * (1 + Points[0, 0].DistanceTo(Points[1, 1])) && Weights.Cast<double>().All(w => w == Weights[0, 0]);
    }
  }

  internal override int SearchGrid => IsPlanePatch ? 1 : 12;
  internal override NurbsSurface NurbsForm() => (NurbsSurface)Duplicate();

  internal override Curve SideCurve(int side)
  {
    if (!IsPlanePatch) return null;
    var c = new[] { Points[0, 0], Points[1, 0], Points[1, 1], Points[0, 1] };
    return new LineCurve(c[side], c[(side + 1) % 4]);
  }

  internal override Surface Shrunk(Interval u, Interval v)
  {
    if (!IsPlanePatch) return null;
    var ps = new Point3d[2, 2];
    for (int i = 0; i < 2; i++)
      for (int j = 0; j < 2; j++) ps[i, j] = PointAt(i == 0 ? u.Min : u.Max, j == 0 ? v.Min : v.Max);
    return new NurbsSurface(1, 1, ps, null, Clamped(2, 1, u), Clamped(2, 1, v));
  }

  internal void MapPoints(Func<Point3d, Point3d> map)
  {
    for (int i = 0; i < CountU; i++)
      for (int j = 0; j < CountV; j++) Points[i, j] = map(Points[i, j]);
  }

  public override GeometryBase Duplicate() =>
    new NurbsSurface(DegreeU, DegreeV, (Point3d[,])Points.Clone(), (double[,])Weights.Clone(), (double[])KnotsU.Clone(), (double[])KnotsV.Clone());

  /// <summary>
  /// Each control point is transformed as a plain point and its weight is left as it is. This
  /// agrees with Rhino for affine transforms. Rhino transforms the weighted control points, so
  /// there a projective transform also changes the weights, while here it does not.
  /// </summary>
  internal override bool ApplyTransform(Transform xform)
  {
    MapPoints(p => { p.Transform(xform); return p; });
    return true;
  }

  internal override bool CheckValid() =>
    DegreeU >= 1 && DegreeV >= 1 && CountU > DegreeU && CountV > DegreeV
    && KnotsU.Length == CountU + DegreeU + 1 && KnotsV.Length == CountV + DegreeV + 1
    && KnotsU.Zip(KnotsU.Skip(1)).All(k => k.First <= k.Second) && KnotsV.Zip(KnotsV.Skip(1)).All(k => k.First <= k.Second)
    && Weights.Cast<double>().All(w => w > 0) && base.CheckValid();

  // Points run along v for each u in turn, as [x, y, z, w]; knots as RhinoCommon lists them
  // (count + degree - 1, without the two outermost).
  internal override JsonObject ToJsonNode()
  {
    var pts = new JsonArray();
    for (int i = 0; i < CountU; i++)
      for (int j = 0; j < CountV; j++) pts.Add(new JsonArray(Points[i, j].X, Points[i, j].Y, Points[i, j].Z, Weights[i, j]));
    JsonArray Knots(double[] k) => new(k.Skip(1).SkipLast(1).Select(x => (JsonNode)x).ToArray());
    return new JsonObject
    {
      ["type"] = "NurbsSurface", ["degreeU"] = DegreeU, ["degreeV"] = DegreeV, ["countU"] = CountU, ["countV"] = CountV,
      ["points"] = pts, ["knotsU"] = Knots(KnotsU), ["knotsV"] = Knots(KnotsV),
    };
  }

  // Knots may be left out (clamped and uniform over 0..1) or given in full (count + degree + 1).
  internal static new NurbsSurface FromJsonNode(JsonObject node)
  {
    int du = (int)node["degreeU"], dv = (int)node["degreeV"], cu = (int)node["countU"], cv = (int)node["countV"];
    var pts = node["points"].AsArray();
    var (ps, ws) = (new Point3d[cu, cv], new double[cu, cv]);
    for (int i = 0; i < cu; i++)
      for (int j = 0; j < cv; j++)
      {
        var p = pts[i * cv + j].AsArray();
        ps[i, j] = PointFromJson(p);
        ws[i, j] = p.Count > 3 ? (double)p[3] : 1;
      }
    double[] Knots(JsonNode k, int count, int degree)
    {
      if (k == null) return Clamped(count, degree, new Interval(0, 1));
      var ks = k.AsArray().Select(x => (double)x).ToArray();
      return ks.Length == count + degree + 1 ? ks : ks.Prepend(ks[0]).Append(ks[^1]).ToArray();
    }
    return new NurbsSurface(du, dv, ps, ws, Knots(node["knotsU"], cu, du), Knots(node["knotsV"], cv, dv));
  }
}
