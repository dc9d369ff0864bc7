// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino;

public static partial class RhinoMath
{
  public const double UnsetValue = -1.23432101234321e+308;
  public const float UnsetSingle = -1.234321e+38f;
  public const double SqrtEpsilon = 1.490116119385E-08;
  public const double TwoPI = 6.283185307179586;
  public const double ZeroTolerance = 2.3283064365386963E-10;
  public static double ToRadians(double degrees) => degrees * Math.PI / 180;
  public static bool IsValidDouble(double x) => x != UnsetValue && double.IsFinite(x);
  public static bool IsValidSingle(float x) => x != UnsetSingle && float.IsFinite(x);

  public static double UnitScale(UnitSystem from, UnitSystem to)
  {
    double a = Angstroms(from), b = Angstroms(to);
    return a > 0 && b > 0 ? a / b : 1;
  }

  // Ångströms per unit: whole numbers where they can be, so metric-to-metric and imperial-to-imperial factors come out exact.
  static double Angstroms(UnitSystem u) => u switch
  {
    UnitSystem.Angstroms => 1, UnitSystem.Nanometers => 10, UnitSystem.Microns => 1e4,
    UnitSystem.Millimeters => 1e7, UnitSystem.Centimeters => 1e8, UnitSystem.Decimeters => 1e9,
    UnitSystem.Meters => 1e10, UnitSystem.Dekameters => 1e11, UnitSystem.Hectometers => 1e12,
    UnitSystem.Kilometers => 1e13, UnitSystem.Megameters => 1e16, UnitSystem.Gigameters => 1e19,
    UnitSystem.Microinches => 254, UnitSystem.Mils => 254e3, UnitSystem.Inches => 254e6,
    UnitSystem.Feet => 3048e6, UnitSystem.Yards => 9144e6, UnitSystem.Miles => 1609344e7,
    UnitSystem.PrinterPoints => 254e6 / 72, UnitSystem.PrinterPicas => 254e6 / 6,
    UnitSystem.NauticalMiles => 1852e10, UnitSystem.AstronomicalUnits => 1.495978707e21,
    UnitSystem.LightYears => 9.4607304725808e25, UnitSystem.Parsecs => 3.0856775814913673e26,
    _ => 0,
  };
}
