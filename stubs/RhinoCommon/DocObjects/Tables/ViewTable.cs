// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.DocObjects.Tables;

// One perspective view, always the active one.
public sealed partial class ViewTable
{
  internal ViewTable() => ActiveView = new RhinoView();
  public void Redraw() => ActiveView.Redraw();
  public RhinoView ActiveView { get; }
}
