// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Display;

public partial class RhinoView
{
  public void Redraw() { throw new NotImplementedException(); }
  public RhinoViewport ActiveViewport { get => throw new NotImplementedException(); }
  public Guid ActiveViewportID { get => throw new NotImplementedException(); }
}
