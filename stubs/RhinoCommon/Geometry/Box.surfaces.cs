// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

public partial struct Box
{
  // Six planar faces turned outwards, sharing their edges.
  public Brep ToBrep()
  {
    var c = new Point3d[8];
    for (int k = 0; k < 8; k++)
      c[k] = Plane.PointAt(k % 4 is 1 or 2 ? X.Max : X.Min, k % 4 >= 2 ? Y.Max : Y.Min) + Plane.ZAxis * (k < 4 ? Z.Min : Z.Max);
    var centre = (c[0] + c[6]) / 2;
    double tol = 1e-9 * (1 + c[0].DistanceTo(c[6]));
    var b = new Brep();
    foreach (var f in new[] { new[] { 0, 3, 2, 1 }, new[] { 4, 5, 6, 7 }, new[] { 0, 1, 5, 4 }, new[] { 1, 2, 6, 5 }, new[] { 2, 3, 7, 6 }, new[] { 3, 0, 4, 7 } })
      b.AddPlanarFace(Enumerable.Range(0, 4).Select(i => (Curve)new LineCurve(c[f[i]], c[f[(i + 1) % 4]])).ToList(), (c[f[0]] + c[f[2]]) / 2 - centre, tol);
    b.Rebuild();
    return b;
  }
}
