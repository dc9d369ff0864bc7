// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.FileIO;

public partial class File3dmSettings
{
  public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Millimeters;
  internal double ModelAbsoluteTolerance { get; set; } = 0.001;
}
