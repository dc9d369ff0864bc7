// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

public partial struct Point3f
{
  public float X { get => throw new NotImplementedException(); }
  public float Y { get => throw new NotImplementedException(); }
  public float Z { get => throw new NotImplementedException(); }
}
