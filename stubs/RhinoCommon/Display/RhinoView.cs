// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Display;

public partial class RhinoView
{
  public void Redraw() { throw new NotImplementedException(); }
  public RhinoViewport ActiveViewport { get => throw new NotImplementedException(); }
  public Guid ActiveViewportID { get => throw new NotImplementedException(); }
  // Host side: a mouse event in the active view ("down", "move", "up", "click", "doubleclick"),
  // passed to the registered on-screen controls, and a redraw that reports what each drew.
  internal static void SendMouse(string kind, int x, int y, bool right) { throw new NotImplementedException(); }
  internal static IReadOnlyList<string> RedrawAndReport() { throw new NotImplementedException(); }
}
