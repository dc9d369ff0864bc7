// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry.Collections;

public partial class BrepEdgeList
{
  internal readonly List<BrepEdge> Items = new();
  public int Count { get => Items.Count; }
  public BrepEdge this[int index] { get => Items[index]; }
}
