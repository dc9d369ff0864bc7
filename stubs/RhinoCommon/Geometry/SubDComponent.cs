// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

public partial class SubDComponent
{
  internal SubDComponent(uint id) { Id = id; }
  public uint Id { get; }
}
