// Stand-in for RhinoCommon (the CAD program's API): a box tree over a mesh's faces for closest points.

namespace Rhino.Geometry;

internal sealed class MeshFaceTree
{
  struct Node { public double[] Lo, Hi; public int Left, Right, Start, Count; }
  readonly Mesh _m;
  readonly int[] _ids;
  readonly double[] _lo, _hi, _key;
  readonly List<Node> _nodes = new();

  internal MeshFaceTree(Mesh m)
  {
    _m = m;
    int n = m.F.Count;
    _ids = Enumerable.Range(0, n).ToArray();
    _lo = new double[3 * n]; _hi = new double[3 * n]; _key = new double[n];
    for (int f = 0; f < n; f++)
    {
      var face = m.F[f];
      var p = new[] { m.V[face.A], m.V[face.B], m.V[face.C], m.V[face.D] };
      _lo[3 * f] = p.Min(q => q.X); _lo[3 * f + 1] = p.Min(q => q.Y); _lo[3 * f + 2] = p.Min(q => q.Z);
      _hi[3 * f] = p.Max(q => q.X); _hi[3 * f + 1] = p.Max(q => q.Y); _hi[3 * f + 2] = p.Max(q => q.Z);
    }
    Build(0, n);
  }

  int Build(int start, int count)
  {
    var node = new Node { Lo = new double[3], Hi = new double[3], Start = start, Count = count };
    for (int k = 0; k < 3; k++)
    {
      node.Lo[k] = double.MaxValue; node.Hi[k] = double.MinValue;
      for (int i = start; i < start + count; i++)
      {
        node.Lo[k] = Math.Min(node.Lo[k], _lo[3 * _ids[i] + k]);
        node.Hi[k] = Math.Max(node.Hi[k], _hi[3 * _ids[i] + k]);
      }
    }
    int me = _nodes.Count;
    _nodes.Add(node);
    if (count <= 4) return me;
    int axis = Enumerable.Range(0, 3).MaxBy(k => node.Hi[k] - node.Lo[k]);
    for (int i = start; i < start + count; i++) _key[i] = _lo[3 * _ids[i] + axis] + _hi[3 * _ids[i] + axis];
    Array.Sort(_key, _ids, start, count);
    node.Left = Build(start, count / 2);
    node.Right = Build(start + count / 2, count - count / 2);
    node.Count = 0;
    _nodes[me] = node;
    return me;
  }

  static double Distance2(Node n, Point3d p)
  {
    double d = 0;
    for (int k = 0; k < 3; k++)
    {
      double x = k == 0 ? p.X : k == 1 ? p.Y : p.Z;
      double g = Math.Max(0, Math.Max(n.Lo[k] - x, x - n.Hi[k]));
      d += g * g;
    }
    return d;
  }

  internal MeshPoint Closest(Point3d p, double maximumDistance)
  {
    double best = maximumDistance > 0 ? maximumDistance * maximumDistance : double.PositiveInfinity;
    MeshPoint found = null;
    var stack = new Stack<int>();
    stack.Push(0);
    while (stack.Count > 0)
    {
      var n = _nodes[stack.Pop()];
      if (Distance2(n, p) > best) continue;
      if (n.Count == 0)
      {
        bool leftFirst = Distance2(_nodes[n.Left], p) <= Distance2(_nodes[n.Right], p);
        stack.Push(leftFirst ? n.Right : n.Left);
        stack.Push(leftFirst ? n.Left : n.Right);
        continue;
      }
      for (int i = n.Start; i < n.Start + n.Count; i++)
      {
        var q = OnFace(_ids[i], p, out var t);
        double d = p.DistanceToSquared(q);
        if (d <= best) { best = d; found = new MeshPoint(_ids[i], q, t); }
      }
    }
    return found;
  }

  Point3d OnFace(int face, Point3d p, out double[] t)
  {
    var f = _m.F[face];
    var q = OnTriangle(p, _m.P(f.A), _m.P(f.B), _m.P(f.C), out double a, out double b, out double c);
    t = new[] { a, b, c, 0 };
    if (!f.IsQuad) return q;
    var r = OnTriangle(p, _m.P(f.A), _m.P(f.C), _m.P(f.D), out a, out c, out double d);
    if (p.DistanceToSquared(r) >= p.DistanceToSquared(q)) return q;
    t = new[] { a, 0, c, d };
    return r;
  }

  // The point of triangle abc nearest p, with its barycentric weights.
  static Point3d OnTriangle(Point3d p, Point3d a, Point3d b, Point3d c, out double u, out double v, out double w)
  {
    Vector3d ab = b - a, ac = c - a, ap = p - a, bp = p - b, cp = p - c;
    double d1 = ab * ap, d2 = ac * ap, d3 = ab * bp, d4 = ac * bp, d5 = ab * cp, d6 = ac * cp;
    u = v = w = 0;
    if (d1 <= 0 && d2 <= 0) { u = 1; return a; }
    if (d3 >= 0 && d4 <= d3) { v = 1; return b; }
    if (d6 >= 0 && d5 <= d6) { w = 1; return c; }
    double vc = d1 * d4 - d3 * d2, vb = d5 * d2 - d1 * d6, va = d3 * d6 - d5 * d4;
    if (vc <= 0 && d1 >= 0 && d3 <= 0) { v = d1 / (d1 - d3); u = 1 - v; return a + ab * v; }
    if (vb <= 0 && d2 >= 0 && d6 <= 0) { w = d2 / (d2 - d6); u = 1 - w; return a + ac * w; }
    if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0) { w = (d4 - d3) / (d4 - d3 + d5 - d6); v = 1 - w; return b + (c - b) * w; }
    double s = va + vb + vc;
    if (!(s > 0)) { u = 1; return a; }
    v = vb / s; w = vc / s; u = 1 - v - w;
    return a + ab * v + ac * w;
  }
}
