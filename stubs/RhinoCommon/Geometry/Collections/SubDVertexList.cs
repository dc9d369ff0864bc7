// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry.Collections;

public partial class SubDVertexList
{
  public int Count { get => throw new NotImplementedException(); }
}
