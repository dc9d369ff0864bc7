// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.
using System.Text.Json.Nodes;

namespace Rhino.Geometry;

// Surfaces, and faces over them each bounded by a loop of trims. Edges and vertices are found from
// the trims: trims whose points in space coincide share an edge, and edge ends that meet share a vertex.
public partial class Brep : Rhino.Geometry.GeometryBase
{
  internal readonly List<Surface> Surfaces = new();
  readonly BrepFaceList _faces;
  readonly BrepEdgeList _edges = new();
  readonly BrepTrimList _trims = new();
  readonly BrepVertexList _vertices = new();
  // How far apart trims may run and still share an edge.
  internal double JoinTolerance = 1e-7;

  public Brep() => _faces = new BrepFaceList(this);

  public BrepFaceList Faces { get => _faces; }
  public BrepEdgeList Edges { get => _edges; }
  public BrepTrimList Trims { get => _trims; }
  public BrepVertexList Vertices { get => _vertices; }
  public bool IsSolid { get => _faces.Count > 0 && _edges.Items.All(e => e.TrimList.Count == 2); }

  public int AddSurface(Surface surface)
  {
    if (surface == null) return -1;
    Surfaces.Add(surface);
    return Surfaces.Count - 1;
  }

  internal BrepFace AddFace(int surface, IEnumerable<BrepTrim> loop)
  {
    var f = new BrepFace(this, surface);
    foreach (var t in loop) { t.Face = f; f.Loop.Add(t); }
    _faces.Items.Add(f);
    return f;
  }

  // A face over the whole domain: its four sides, each with the surface's own curve there if it has one.
  internal BrepFace AddFace(Surface s)
  {
    Interval a = s.Domain(0), b = s.Domain(1);
    var c = new[] { new Point2d(a.Min, b.Min), new Point2d(a.Max, b.Min), new Point2d(a.Max, b.Max), new Point2d(a.Min, b.Max) };
    var f = AddFace(AddSurface(s), Enumerable.Range(0, 4).Select(k => new BrepTrim(new[] { c[k], c[(k + 1) % 4] }, s.SideCurve(k))));
    f.Whole = true;
    return f;
  }

  internal BrepFace CopyFace(BrepFace f)
  {
    var g = AddFace(AddSurface((Surface)f.UnderlyingSurface().Duplicate()), f.Loop.Select(t => new BrepTrim(t.Uv, t.Exact?.DuplicateCurve())));
    g.Whole = f.Whole;
    return g;
  }

  // A plane patch bounded by a closed chain of curves, each put head to tail; its normal is the loop's
  // own (counter-clockwise) or turned to the side given. Null when the curves leave the plane.
  internal BrepFace AddPlanarFace(IList<Curve> pieces, Vector3d? side, double tolerance)
  {
    var runs = pieces.Select(c => c.Samples.ToArray()).ToList();
    for (int k = 0; k < runs.Count && runs.Count > 1; k++)
    {
      var r = runs[k];
      if (k == 0 ? Ends(runs[1], r[0]) < Ends(runs[1], r[^1]) : runs[k - 1][^1].DistanceTo(r[0]) > runs[k - 1][^1].DistanceTo(r[^1]))
        Array.Reverse(r);
    }
    var pts = runs.SelectMany(r => r.SkipLast(1)).ToList();
    var n = Vector3d.Zero;
    for (int i = 1; i + 1 < pts.Count; i++) n += Vector3d.CrossProduct(pts[i] - pts[0], pts[i + 1] - pts[0]);
    var loopwise = n;
    if (side is { } w && n * w < 0) n = -n;
    if (pts.Count < 3 || !n.Unitize()) return null;
    var plane = new Plane(pts[0], n);
    if (pts.Any(p => Math.Abs((p - plane.Origin) * n) > tolerance)) return null;
    Point2d Uv(Point3d p) { var d = p - plane.Origin; return new Point2d(d * plane.XAxis, d * plane.YAxis); }
    var trims = pieces.Select((c, k) => new BrepTrim(runs[k].Select(Uv).ToArray(), c.DuplicateCurve())).ToList();
    if (loopwise * n < 0) { trims.Reverse(); foreach (var t in trims) Array.Reverse(t.Uv); }
    var uv = trims.SelectMany(t => t.Uv).ToList();
    var patch = NurbsSurface.Patch(plane, new Interval(uv.Min(p => p.X), uv.Max(p => p.X)), new Interval(uv.Min(p => p.Y), uv.Max(p => p.Y)));
    return AddFace(AddSurface(patch), trims);
  }

  static double Ends(Point3d[] run, Point3d p) => Math.Min(run[0].DistanceTo(p), run[^1].DistanceTo(p));

  // Cuts a closed polygon in (u, v) into trims at the corners given, or else at its sharp turns.
  internal static IEnumerable<BrepTrim> Runs(IList<Point2d> loop, IList<int> corners = null)
  {
    var p = new List<Point2d>();
    foreach (var q in loop)
      if (corners != null || p.Count == 0 || p[^1].X != q.X || p[^1].Y != q.Y) p.Add(q);
    while (corners == null && p.Count > 1 && p[0].X == p[^1].X && p[0].Y == p[^1].Y) p.RemoveAt(p.Count - 1);
    int n = p.Count;
    double Turn(int i)
    {
      Point2d a = p[(i + n - 1) % n], b = p[i], c = p[(i + 1) % n];
      double x0 = b.X - a.X, y0 = b.Y - a.Y, x1 = c.X - b.X, y1 = c.Y - b.Y;
      return Math.Abs(Math.Atan2(x0 * y1 - y0 * x1, x0 * x1 + y0 * y1));
    }
    corners ??= Enumerable.Range(0, n).Where(i => Turn(i) > Math.PI / 6).DefaultIfEmpty(0).ToList();
    for (int k = 0; k < corners.Count; k++)
    {
      int a = corners[k], b = corners[(k + 1) % corners.Count];
      int len = (b - a + n - 1) % n + 1;
      yield return new BrepTrim(Enumerable.Range(0, len + 1).Select(i => p[(a + i) % n]).ToArray(), null);
    }
  }

  static double Off(Point3d p, Point3d[] line) =>
    Math.Sqrt(line.Zip(line.Skip(1)).Select(s => Curve.Nearest(s.First, s.Second, p).d2).Prepend(line[0].DistanceToSquared(p)).Min());

  static bool Same(Point3d[] a, Point3d[] b, double tol)
  {
    bool Near(Point3d p, Point3d q) => p.DistanceTo(q) <= tol;
    if (!(Near(a[0], b[0]) && Near(a[^1], b[^1]) || Near(a[0], b[^1]) && Near(a[^1], b[0]))) return false;
    return new[] { 1, 2, 3 }.All(k => Off(a[a.Length * k / 4], b) <= tol && Off(b[b.Length * k / 4], a) <= tol);
  }

  // Finds the edges and vertices again from the faces' trims.
  internal void Rebuild()
  {
    _trims.Items.Clear();
    _edges.Items.Clear();
    _vertices.Items.Clear();
    foreach (var f in _faces.Items) f.Reset();
    var all = _faces.Items.SelectMany(f => f.Loop).ToList();
    var images = all.Select(t => t.Image()).ToList();
    var box = new BoundingBox(images.SelectMany(i => i));
    double tol = Math.Max(JoinTolerance, 1e-9 * (1 + (box.IsValid ? box.Diagonal.Length : 0)));
    for (int i = 0; i < all.Count; i++)
    {
      var (t, img) = (all[i], images[i]);
      _trims.Items.Add(t);
      t.EdgeRef = null;
      if (img.Zip(img.Skip(1)).Sum(s => s.First.DistanceTo(s.Second)) <= tol) continue;
      var e = _edges.Items.FirstOrDefault(e => Same(e.Image, img, tol));
      if (e == null)
        _edges.Items.Add(e = new BrepEdge(t.Exact?.DuplicateCurve() ?? (img.Length == 2 ? new LineCurve(img[0], img[1]) : new PolylineCurve(img)), img, _edges.Count));
      e.TrimList.Add(t);
      t.EdgeRef = e;
    }
    foreach (var p in _edges.Items.SelectMany(e => new[] { e.Image[0], e.Image[^1] }))
      if (!_vertices.Items.Any(v => v.Location.DistanceTo(p) <= tol)) _vertices.Items.Add(new BrepVertex(p));
  }

  internal override void Changed() => Rebuild();

  // The pieces connected through shared edges, each its own brep.
  internal Brep[] Components()
  {
    var group = Enumerable.Range(0, _faces.Count).ToArray();
    int Root(int i) => group[i] == i ? i : group[i] = Root(group[i]);
    foreach (var e in _edges.Items)
      foreach (var t in e.TrimList.Skip(1)) group[Root(_faces.Items.IndexOf(t.Face))] = Root(_faces.Items.IndexOf(e.TrimList[0].Face));
    var parts = Enumerable.Range(0, _faces.Count).GroupBy(Root).ToList();
    if (parts.Count <= 1) return _faces.Count == 0 ? Array.Empty<Brep>() : new[] { this };
    return parts.Select(g =>
    {
      var b = new Brep { JoinTolerance = JoinTolerance };
      foreach (var i in g) b.CopyFace(_faces.Items[i]);
      b.Rebuild();
      return b;
    }).ToArray();
  }

  public static Brep CreateFromSurface(Surface surface)
  {
    if (surface == null) return null;
    if (surface is BrepFace face) return (Brep)face.Duplicate();
    var b = new Brep();
    b.AddFace((Surface)surface.Duplicate());
    b.Rebuild();
    return b;
  }

  // A plane patch trimmed by the loop; a polyline's straight pieces become trims of their own.
  public static Brep[] CreatePlanarBreps(Curve inputLoop, double tolerance)
  {
    if (inputLoop == null || !inputLoop.IsClosed) return null;
    var b = new Brep { JoinTolerance = Math.Max(tolerance, 1e-7) };
    if (b.AddPlanarFace(Pieces(inputLoop), null, Math.Max(tolerance, 1e-9)) == null) return null;
    b.Rebuild();
    return new[] { b };
  }

  // A polyline's straight pieces, or else the curve.
  internal static IList<Curve> Pieces(Curve c) => c.TryGetPolyline(out var pl)
    ? pl.Zip(pl.Skip(1)).Where(s => s.First.DistanceTo(s.Second) > 0).Select(s => (Curve)new LineCurve(s.First, s.Second)).ToList()
    : new[] { c };

  // The revolved face, and planar caps closing the ends of a part turn.
  public static Brep CreateFromRevSurface(RevSurface surface, bool capStart, bool capEnd)
  {
    if (surface == null) return null;
    var b = new Brep();
    b.AddFace((Surface)surface.Duplicate());
    var (a, axis) = (surface.Angle, surface.Axis);
    for (int end = 0; end < 2 && a.Length < 2 * Math.PI - 1e-9; end++)
    {
      if (!(end == 0 ? capStart : capEnd)) continue;
      var meridian = surface.Meridian(end == 0 ? a.Min : a.Max);
      Point3d s = meridian.PointAtStart, e = meridian.PointAtEnd, fs = axis.ClosestPoint(s, false), fe = axis.ClosestPoint(e, false);
      var pieces = new List<Curve> { meridian };
      foreach (var (p, q) in new[] { (e, fe), (fe, fs), (fs, s) })
        if (p.DistanceTo(q) > 1e-9) pieces.Add(new LineCurve(p, q));
      var m = meridian.PointAt(meridian.Domain.ParameterAt(0.5));
      var d = axis.Direction;
      var turn = Vector3d.CrossProduct(d, m - axis.ClosestPoint(m, false));
      b.AddPlanarFace(pieces, end == 0 ? -turn : turn, 1e-6 * (1 + m.DistanceTo(axis.From)));
    }
    b.Rebuild();
    return b;
  }

  // The faces of all, with edges welded where they run together within the tolerance.
  public static Brep[] JoinBreps(IEnumerable<Brep> brepsToJoin, double tolerance)
  {
    var all = new Brep { JoinTolerance = tolerance };
    foreach (var b in brepsToJoin)
      if (b != null)
        foreach (var f in b._faces.Items) all.CopyFace(f);
    all.Rebuild();
    return all.Components();
  }

  // Keeps what lies behind the plane (against its normal). A planar face has its loop clipped; any
  // other face is outlined again on a grid over its domain. Empty when the plane cuts nothing.
  public Brep[] Trim(Plane cutter, double intersectionTolerance)
  {
    var (o, z) = (cutter.Origin, cutter.ZAxis);
    double F(Point3d p) => (p - o) * z;
    var kept = new Brep { JoinTolerance = JoinTolerance };
    bool cut = false;
    foreach (var f in _faces.Items)
    {
      var side = f.Spread().Select(F).ToList();
      if (side.Max() <= intersectionTolerance) { kept.CopyFace(f); continue; }
      cut = true;
      if (side.Min() >= -intersectionTolerance) continue;
      var s = f.UnderlyingSurface();
      int index = kept.AddSurface((Surface)s.Duplicate());
      if (s is NurbsSurface { IsPlanePatch: true })
      {
        var loop = Clip(f.Poly, p => F(s.PointAt(p.X, p.Y)));
        if (loop.Count >= 3) kept.AddFace(index, Runs(loop));
      }
      else
      {
        var (bu, bv) = f.LoopBox();
        foreach (var loop in Region(bu, bv, (u, v) => f.Contains(u, v) && F(s.PointAt(u, v)) <= 0, 48))
          kept.AddFace(index, Runs(loop));
      }
    }
    if (!cut) return Array.Empty<Brep>();
    kept.Compact();
    kept.Rebuild();
    return kept.Components();
  }

  // The part of a polygon where a function linear over it is at most zero; onCut may adjust the cut points.
  internal static List<Point2d> Clip(IList<Point2d> poly, Func<Point2d, double> f, Func<Point2d, Point2d> onCut = null)
  {
    var res = new List<Point2d>();
    for (int i = 0; i < poly.Count; i++)
    {
      var (a, b) = (poly[i], poly[(i + 1) % poly.Count]);
      double fa = f(a), fb = f(b);
      if (fa <= 0) res.Add(a);
      if (fa <= 0 != fb <= 0)
      {
        double t = fa / (fa - fb);
        var p = new Point2d(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);
        res.Add(onCut == null ? p : onCut(p));
      }
    }
    return res;
  }

  // The outlines of where keep holds over the rectangle, by marching squares on n by n cells with the
  // crossings found by bisection; outer outlines only, counter-clockwise.
  internal static List<List<Point2d>> Region(Interval bu, Interval bv, Func<double, double, bool> keep, int n)
  {
    double X(int i) => bu.ParameterAt(i / (double)n);
    double Y(int j) => bv.ParameterAt(j / (double)n);
    bool Keep(double u, double v) => u >= bu.Min && u <= bu.Max && v >= bv.Min && v <= bv.Max && keep(u, v);
    var inside = new bool[n + 3, n + 3];
    for (int i = 0; i <= n; i++)
      for (int j = 0; j <= n; j++) inside[i + 1, j + 1] = keep(X(i), Y(j));
    bool In((int i, int j) c) => inside[c.i + 1, c.j + 1];
    var cross = new Dictionary<((int, int), (int, int)), Point2d>();
    ((int, int), (int, int)) Key((int, int) a, (int, int) b) => a.CompareTo(b) < 0 ? (a, b) : (b, a);
    Point2d Cross(((int i, int j) a, (int i, int j) b) k)
    {
      if (cross.TryGetValue(k, out var p)) return p;
      var (a, b) = In(k.a) ? (k.a, k.b) : (k.b, k.a);
      double ax = X(a.i), ay = Y(a.j), bx = X(b.i), by = Y(b.j);
      for (int m = 0; m < 40; m++)
      {
        double mx = (ax + bx) / 2, my = (ay + by) / 2;
        if (Keep(mx, my)) (ax, ay) = (mx, my); else (bx, by) = (mx, my);
      }
      return cross[k] = new Point2d(Math.Clamp(ax, bu.Min, bu.Max), Math.Clamp(ay, bv.Min, bv.Max));
    }
    var next = new Dictionary<((int, int), (int, int)), ((int, int), (int, int))>();
    for (int i = -1; i <= n; i++)
      for (int j = -1; j <= n; j++)
      {
        var c = new[] { (i, j), (i + 1, j), (i + 1, j + 1), (i, j + 1) };
        var xs = Enumerable.Range(0, 4).Where(k => In(c[k]) != In(c[(k + 1) % 4]))
          .Select(k => (key: Key(c[k], c[(k + 1) % 4]), exit: In(c[k]))).ToList();
        bool joined = xs.Count < 4 || Keep((X(i) + X(i + 1)) / 2, (Y(j) + Y(j + 1)) / 2);
        for (int k = 0; k < xs.Count; k++)
          if (xs[k].exit) next[xs[k].key] = xs[(k + (joined ? 1 : xs.Count - 1)) % xs.Count].key;
      }
    var loops = new List<List<Point2d>>();
    while (next.Count > 0)
    {
      var start = next.Keys.First();
      var loop = new List<Point2d>();
      for (var k = start; next.Remove(k, out var to); k = to) loop.Add(Cross(k));
      if (Mesh.Area(loop) > 0 && loop.Count >= 3) loops.Add(loop);
    }
    return loops;
  }

  // Closes each loop of naked edges lying in a plane with a planar face facing outwards.
  public Brep CapPlanarHoles(double tolerance)
  {
    var b = DuplicateBrep();
    var centre = GetBoundingBox(true).Center;
    var naked = _edges.Items.Where(e => e.TrimList.Count == 1).Select(e => e.EdgeCurve).ToList();
    int added = 0;
    while (naked.Count > 0)
    {
      var chain = new List<Curve> { naked[0] };
      var (start, end) = (naked[0].PointAtStart, naked[0].PointAtEnd);
      naked.RemoveAt(0);
      while (start.DistanceTo(end) > tolerance)
      {
        var c = naked.FirstOrDefault(c => Ends(new[] { c.PointAtStart, c.PointAtEnd }, end) <= tolerance);
        if (c == null) break;
        naked.Remove(c);
        chain.Add(c);
        end = c.PointAtStart.DistanceTo(end) <= tolerance ? c.PointAtEnd : c.PointAtStart;
      }
      if (start.DistanceTo(end) > tolerance) continue;
      var mid = chain.SelectMany(c => c.Samples).Aggregate(Vector3d.Zero, (s, p) => s + (p - centre));
      if (b.AddPlanarFace(chain, mid, tolerance) != null) added++;
    }
    if (added == 0) return null;
    b.Rebuild();
    return b;
  }

  // Cuts each face's surface down to its loop's box where the surface's kind allows.
  internal bool Shrink()
  {
    foreach (var f in _faces.Items)
    {
      var (u, v) = f.LoopBox();
      var s = f.UnderlyingSurface();
      if (u.Length < s.Domain(0).Length * (1 - 1e-9) || v.Length < s.Domain(1).Length * (1 - 1e-9))
        if (s.Shrunk(u, v) is { } t) f.SurfaceIndex = AddSurface(t);
    }
    Compact();
    Rebuild();
    return true;
  }

  // Drops the surfaces no face uses.
  public void Compact()
  {
    var used = _faces.Items.Select(f => f.SurfaceIndex).Distinct().OrderBy(i => i).ToList();
    var keep = used.Select(i => Surfaces[i]).ToList();
    foreach (var f in _faces.Items) f.SurfaceIndex = used.IndexOf(f.SurfaceIndex);
    Surfaces.Clear();
    Surfaces.AddRange(keep);
  }

  public bool ClosestPoint(Point3d testPoint, out Point3d closestPoint, out ComponentIndex ci, out double s, out double t, double maximumDistance, out Vector3d normal)
  {
    (closestPoint, ci, s, t, normal) = (Point3d.Unset, new ComponentIndex(ComponentIndexType.InvalidType, -1), 0, 0, Vector3d.Unset);
    double best = maximumDistance > 0 ? maximumDistance : double.MaxValue;
    bool found = false;
    for (int i = 0; i < _faces.Count; i++)
    {
      var f = _faces.Items[i];
      double d = f.Closest(testPoint, best, out var u, out var v, out var p);
      if (d > best || found && d == best) continue;
      (best, found, closestPoint, s, t, ci, normal) = (d, true, p, u, v, new ComponentIndex(ComponentIndexType.BrepFace, i), f.NormalAt(u, v));
    }
    return found;
  }

  public Brep DuplicateBrep()
  {
    var b = new Brep { JoinTolerance = JoinTolerance };
    foreach (var f in _faces.Items) b.CopyFace(f);
    b.Rebuild();
    return b;
  }

  public override GeometryBase Duplicate() => DuplicateBrep();

  internal override BoundingBox ComputeBoundingBox()
  {
    var box = BoundingBox.Empty;
    foreach (var f in _faces.Items) box.Union(f.ComputeBoundingBox());
    return box;
  }

  internal override bool ApplyTransform(Transform xform)
  {
    foreach (var s in Surfaces) s.Transform(xform);
    foreach (var t in _faces.Items.SelectMany(f => f.Loop)) t.Exact?.Transform(xform);
    return true;
  }

  // Moves every point through the map: each surface as a NURBS net, fine enough to bend, and the edges
  // found again from the faces.
  internal void Morph(Func<Point3d, Point3d> map, bool preserveStructure)
  {
    for (int i = 0; i < Surfaces.Count; i++)
    {
      var n = preserveStructure ? Surfaces[i].NurbsForm() : NurbsSurface.Through(Surfaces[i], 12, 12);
      n.MapPoints(map);
      Surfaces[i] = n;
    }
    foreach (var t in _faces.Items.SelectMany(f => f.Loop)) t.Exact = null;
    Rebuild();
  }

  internal override bool CheckValid() => _faces.Count > 0 && Surfaces.All(s => s.IsValid);

  // Faces over a whole surface domain leave the loop out; "corners" says where each trim starts.
  internal override JsonObject ToJsonNode() => new()
  {
    ["type"] = "Brep",
    ["faces"] = new JsonArray(_faces.Items.Select(f =>
    {
      var o = new JsonObject { ["surface"] = f.UnderlyingSurface().ToJsonNode() };
      if (!f.Whole)
      {
        o["loop"] = new JsonArray(f.Poly.Select(p => (JsonNode)new JsonArray(p.X, p.Y)).ToArray());
        o["corners"] = new JsonArray(f.Loop.Select(t => t.Uv.Length - 1).SkipLast(1).Aggregate(new List<int> { 0 }, (l, k) => { l.Add(l[^1] + k); return l; }).Select(i => (JsonNode)i).ToArray());
      }
      return (JsonNode)o;
    }).ToArray()),
  };

  // Also {"sphere":{"center":[x,y,z],"radius":r}} for a whole sphere.
  internal static new Brep FromJsonNode(JsonObject node)
  {
    if (node["sphere"] is JsonObject sphere)
      return CreateFromRevSurface(RevSurface.CreateFromSphere(new Sphere(PointFromJson(sphere["center"]), (double)sphere["radius"])), false, false);
    var b = new Brep();
    foreach (var f in node["faces"].AsArray())
    {
      var s = (Surface)CommonObject.FromJsonNode(f["surface"].AsObject());
      if (f["loop"] is JsonArray loop)
        b.AddFace(b.AddSurface(s), Runs(loop.Select(p => new Point2d((double)p[0], (double)p[1])).ToList(), f["corners"]?.AsArray().Select(i => (int)i).ToList()));
      else b.AddFace(s);
    }
    b.Rebuild();
    return b;
  }
}
