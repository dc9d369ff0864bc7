// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

public partial struct Point2f
{
  public Point2f(float x, float y) { X = x; Y = y; }
  public float X { get; set; }
  public float Y { get; set; }
  public override string ToString() => FormattableString.Invariant($"{X},{Y}");
}
