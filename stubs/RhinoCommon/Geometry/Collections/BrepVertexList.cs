// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry.Collections;

public partial class BrepVertexList
{
  internal readonly List<BrepVertex> Items = new();
  public int Count { get => Items.Count; }
  public BrepVertex this[int index] { get => Items[index]; }
}
