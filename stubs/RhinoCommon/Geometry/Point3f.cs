// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

public partial struct Point3f
{
  public Point3f(float x, float y, float z) { X = x; Y = y; Z = z; }
  public float X { get; set; }
  public float Y { get; set; }
  public float Z { get; set; }
  public override string ToString() => FormattableString.Invariant($"{X},{Y},{Z}");
}
