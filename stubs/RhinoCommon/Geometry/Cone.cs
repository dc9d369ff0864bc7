// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

public partial struct Cone
{
  public Cone(Plane plane, double height, double radius) { Plane = plane; Height = height; Radius = radius; }
  public Plane Plane { get; set; }
  public double Height { get; set; }
  public double Radius { get; set; }
}
