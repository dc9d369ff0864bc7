// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino;

public static partial class RhinoMath
{
  public static double ToRadians(double degrees) { throw new NotImplementedException(); }
  public static double UnitScale(UnitSystem from, UnitSystem to) { throw new NotImplementedException(); }
  public const double SqrtEpsilon = 1.490116119385E-08;
  public const double TwoPI = 6.283185307179586;
  public const double ZeroTolerance = 2.3283064365386963E-10;
}
