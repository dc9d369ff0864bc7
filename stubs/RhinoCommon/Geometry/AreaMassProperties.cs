// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

public partial class AreaMassProperties
{
  public static AreaMassProperties Compute(Brep brep) { throw new NotImplementedException(); }
  public static AreaMassProperties Compute(Curve closedPlanarCurve) { throw new NotImplementedException(); }
  public static AreaMassProperties Compute(Mesh mesh) { throw new NotImplementedException(); }
  public double Area { get => throw new NotImplementedException(); }
}
