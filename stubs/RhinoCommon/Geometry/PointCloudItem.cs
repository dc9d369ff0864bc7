// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

public partial class PointCloudItem
{
  internal PointCloudItem(Point3d location) { Location = location; }
  public Point3d Location { get; }
}
