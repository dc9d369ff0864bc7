// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.DocObjects.Tables;

public sealed partial class ViewTable
{
  public void Redraw() { throw new NotImplementedException(); }
  public RhinoView ActiveView { get => throw new NotImplementedException(); }
}
