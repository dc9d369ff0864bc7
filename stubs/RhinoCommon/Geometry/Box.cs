// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

public partial struct Box
{
  public Box(Plane basePlane, Interval xSize, Interval ySize, Interval zSize) { Plane = basePlane; X = xSize; Y = ySize; Z = zSize; }
  public Plane Plane { get; set; }
  public Interval X { get; set; }
  public Interval Y { get; set; }
  public Interval Z { get; set; }
  public bool IsValid => Plane.IsValid && X.IsIncreasing && Y.IsIncreasing && Z.IsIncreasing;
}
