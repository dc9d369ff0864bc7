// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

public partial class RTreeEventArgs : System.EventArgs
{
  internal RTreeEventArgs(int id) { Id = id; }
  public int Id { get; }
}
