// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

// Where edges meet.
public partial class BrepVertex : Rhino.Geometry.Point
{
  internal BrepVertex(Point3d location) : base(location) { }
}
