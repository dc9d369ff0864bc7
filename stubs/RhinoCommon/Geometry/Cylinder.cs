// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

public partial struct Cylinder
{
  public Cylinder(Circle baseCircle) { BasePlane = baseCircle.Plane; Radius = baseCircle.Radius; Height1 = Height2 = 0; }
  public Cylinder(Circle baseCircle, double height) : this(baseCircle) { Height2 = height; }
  public Plane BasePlane { get; set; }
  public double Radius { get; set; }
  public double Height1 { get; set; }
  public double Height2 { get; set; }
  public double TotalHeight => Height2 - Height1;
  public bool IsFinite => Height1 != Height2;
  public Point3d Center => BasePlane.Origin;
  public Vector3d Axis => BasePlane.ZAxis;
  public static Cylinder Unset => new(new Circle(Plane.Unset, RhinoMath.UnsetValue));
  public bool IsValid => BasePlane.IsValid && RhinoMath.IsValidDouble(Radius) && Radius > 0 && RhinoMath.IsValidDouble(Height1) && RhinoMath.IsValidDouble(Height2);
  public Circle CircleAt(double linearParameter) => new(new Plane(BasePlane) { Origin = Center + Axis * linearParameter }, Radius);
}
