// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

public partial struct ComponentIndex
{
  public ComponentIndex() : this(ComponentIndexType.InvalidType, -1) { }
  public ComponentIndex(ComponentIndexType type, int index) { ComponentIndexType = type; Index = index; }
  public ComponentIndexType ComponentIndexType { get; }
  public int Index { get; }
  public override string ToString() => $"{ComponentIndexType}[{Index}]";
}
