// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry.Collections;

public partial class BrepTrimList
{
  public int Count { get => throw new NotImplementedException(); }
  public BrepTrim this[int index] { get => throw new NotImplementedException(); }
}
