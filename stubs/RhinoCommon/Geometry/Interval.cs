// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

public partial struct Interval : IEquatable<Interval>
{
  public Interval(double t0, double t1) { T0 = t0; T1 = t1; }
  public double T0 { get; set; }
  public double T1 { get; set; }
  public double Min => Math.Min(T0, T1);
  public double Max => Math.Max(T0, T1);
  public double Length => T1 - T0;
  public bool IsValid => RhinoMath.IsValidDouble(T0) && RhinoMath.IsValidDouble(T1);
  public bool IsIncreasing => IsValid && T0 < T1;
  public double ParameterAt(double normalizedParameter) => T0 + normalizedParameter * (T1 - T0);
  public double NormalizedParameterAt(double intervalParameter) => T1 == T0 ? 0 : (intervalParameter - T0) / (T1 - T0);
  public bool Equals(Interval other) => T0 == other.T0 && T1 == other.T1;
  public override bool Equals(object obj) => obj is Interval i && Equals(i);
  public override int GetHashCode() => HashCode.Combine(T0, T1);
  public override string ToString() => FormattableString.Invariant($"{T0},{T1}");
}
