// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

public partial struct ComponentIndex
{
  public ComponentIndex(ComponentIndexType type, int index) { }
  public ComponentIndexType ComponentIndexType { get => throw new NotImplementedException(); }
  public int Index { get => throw new NotImplementedException(); }
}
