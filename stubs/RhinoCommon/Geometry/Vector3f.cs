// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

public partial struct Vector3f
{
  public bool IsValid { get => throw new NotImplementedException(); }
  public bool IsZero { get => throw new NotImplementedException(); }
  public static double operator *(Vector3f point1, Vector3f point2) => throw new NotImplementedException();
}
