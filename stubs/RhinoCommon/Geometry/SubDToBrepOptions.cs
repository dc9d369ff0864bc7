// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

public partial class SubDToBrepOptions
{
  public static SubDToBrepOptions Default { get => new(); }
}
