// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Display;

// A fixed camera looking at the world origin from above the front right, with a 50 degree field
// of view, on a client area of 1000 x 700 pixels.
public partial class RhinoViewport
{
  const int Width = 1000, Height = 700;
  const double Near = 0.1, Far = 1000;
  static readonly Point3d Eye = new(60, -80, 50);
  static readonly Vector3d Dir = Unit(Point3d.Origin - Eye), Right = Unit(Vector3d.CrossProduct(Dir, Vector3d.ZAxis)), Up = Vector3d.CrossProduct(Right, Dir);
  // Pixels per unit across, at unit depth.
  static readonly double Scale = Width / 2 / Math.Tan(25 * Math.PI / 180);

  internal RhinoViewport(RhinoView parent) => ParentView = parent;

  internal Guid Id { get; } = Guid.NewGuid();

  public bool GetFrustumLine(double screenX, double screenY, out Line worldLine)
  {
    var ray = Dir + (screenX - Width / 2.0) / Scale * Right + (Height / 2.0 - screenY) / Scale * Up;
    worldLine = new Line(Eye + Near * ray, Eye + Far * ray);
    return true;
  }

  public Point2d WorldToClient(Point3d worldPoint)
  {
    var v = worldPoint - Eye;
    double depth = v * Dir;
    if (depth <= 1e-12) return Point2d.Unset;
    return new Point2d(Width / 2.0 + Scale * (v * Right) / depth, Height / 2.0 - Scale * (v * Up) / depth);
  }

  public RhinoView ParentView { get; }
  public Size Size => new Size(Width, Height);

  static Vector3d Unit(Vector3d v)
  {
    v.Unitize();
    return v;
  }
}
