// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry.Collections;

public partial class BrepTrimList
{
  internal readonly List<BrepTrim> Items = new();
  public int Count { get => Items.Count; }
  public BrepTrim this[int index] { get => Items[index]; }
}
