// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

public partial struct Interval
{
  public Interval(double t0, double t1) { }
  public double NormalizedParameterAt(double intervalParameter) { throw new NotImplementedException(); }
  public double ParameterAt(double normalizedParameter) { throw new NotImplementedException(); }
  public double Length { get => throw new NotImplementedException(); }
  public double Max { get => throw new NotImplementedException(); }
  public double Min { get => throw new NotImplementedException(); }
}
