// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

public partial struct Torus
{
  public Torus(Plane basePlane, double majorRadius, double minorRadius) { Plane = basePlane; MajorRadius = majorRadius; MinorRadius = minorRadius; }
  public Plane Plane { get; set; }
  public double MajorRadius { get; set; }
  public double MinorRadius { get; set; }
}
