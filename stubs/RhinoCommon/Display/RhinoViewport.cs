// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Display;

// A fixed camera looking at the world origin: a perspective view from above the front right, or a
// parallel top view, on a client area of 1000 x 700 pixels.
public partial class RhinoViewport
{
  const int Width = 1000, Height = 700;
  const double Near = 0.1, Far = 1000;
  readonly bool _parallel;
  readonly V _eye, _right, _up, _dir;
  // Pixels per unit across, at unit depth for the perspective view.
  readonly double _scale;

  internal RhinoViewport(RhinoView parent, DefinedViewportProjection projection)
  {
    ParentView = parent;
    _parallel = projection == DefinedViewportProjection.Top;
    _eye = _parallel ? new V(0, 0, 100) : new V(60, -80, 50);
    _dir = (-1 * _eye).Unit;
    _right = V.Cross(_dir, _parallel ? new V(0, 1, 0) : new V(0, 0, 1)).Unit;
    _up = V.Cross(_right, _dir);
    // The top view spans 100 units across; the perspective view has a 50 degree field of view.
    _scale = _parallel ? Width / 100.0 : Width / 2 / Math.Tan(25 * Math.PI / 180);
  }

  internal Guid Id { get; } = Guid.NewGuid();

  public bool GetFrustumLine(double screenX, double screenY, out Line worldLine)
  {
    double a = (screenX - Width / 2.0) / _scale, b = (Height / 2.0 - screenY) / _scale;
    V across = a * _right + b * _up;
    worldLine = _parallel
      ? new Line((_eye + across + Near * _dir).Point, (_eye + across + Far * _dir).Point)
      : new Line((_eye + Near * (_dir + across)).Point, (_eye + Far * (_dir + across)).Point);
    return true;
  }

  public Point2d WorldToClient(Point3d worldPoint)
  {
    V v = new V(worldPoint.X, worldPoint.Y, worldPoint.Z) - _eye;
    double depth = _parallel ? 1 : V.Dot(v, _dir);
    if (depth <= 1e-12) return Point2d.Unset;
    return new Point2d(Width / 2.0 + _scale * V.Dot(v, _right) / depth, Height / 2.0 - _scale * V.Dot(v, _up) / depth);
  }

  public RhinoView ParentView { get; }
  public Size Size => new Size(Width, Height);

  readonly record struct V(double X, double Y, double Z)
  {
    public static V operator +(V a, V b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static V operator -(V a, V b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static V operator *(double s, V a) => new(s * a.X, s * a.Y, s * a.Z);
    public static double Dot(V a, V b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    public static V Cross(V a, V b) => new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
    public V Unit => 1 / Math.Sqrt(Dot(this, this)) * this;
    public Point3d Point => new(X, Y, Z);
  }
}
