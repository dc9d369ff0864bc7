// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

public partial class RevSurface : Rhino.Geometry.Surface
{
  public static RevSurface Create(Curve revoluteCurve, Line axisOfRevolution, double startAngleRadians, double endAngleRadians) { throw new NotImplementedException(); }
  public static RevSurface CreateFromCone(Cone cone) { throw new NotImplementedException(); }
  public static RevSurface CreateFromCylinder(Cylinder cylinder) { throw new NotImplementedException(); }
  public static RevSurface CreateFromSphere(Sphere sphere) { throw new NotImplementedException(); }
  public static RevSurface CreateFromTorus(Torus torus) { throw new NotImplementedException(); }
  public Interval Angle { get => throw new NotImplementedException(); }
  public Line Axis { get => throw new NotImplementedException(); }
  public Curve Curve { get => throw new NotImplementedException(); }
  internal override System.Text.Json.Nodes.JsonObject ToJsonNode() { throw new NotImplementedException(); }
  internal static RevSurface FromJsonNode(System.Text.Json.Nodes.JsonObject node) { throw new NotImplementedException(); }
}
