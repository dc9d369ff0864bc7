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
}
