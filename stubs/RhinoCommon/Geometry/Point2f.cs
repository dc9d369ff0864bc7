// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

public partial struct Point2f
{
  public Point2f(float x, float y) { }
  public float X { get => throw new NotImplementedException(); }
  public float Y { get => throw new NotImplementedException(); }
}
