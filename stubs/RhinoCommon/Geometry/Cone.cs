// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

public partial struct Cone
{
  public Cone(Plane plane, double height, double radius) { Plane = plane; Height = height; Radius = radius; }
  public Plane Plane { get; set; }
  public double Height { get; set; }
  public double Radius { get; set; }
  public Point3d ApexPoint => Plane.Origin;
  public Point3d BasePoint => Plane.Origin + Plane.ZAxis * Height;
  public Vector3d Axis => Plane.ZAxis;
  public static Cone Unset => new(Plane.Unset, RhinoMath.UnsetValue, RhinoMath.UnsetValue);
  public bool IsValid => Plane.IsValid && RhinoMath.IsValidDouble(Height) && RhinoMath.IsValidDouble(Radius) && Height != 0 && Radius != 0;
  public double AngleInRadians() => Math.Atan(Math.Abs(Radius / Height));
  public double AngleInDegrees() => RhinoMath.ToDegrees(AngleInRadians());
}
