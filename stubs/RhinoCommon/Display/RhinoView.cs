// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Display;

public partial class RhinoView
{
  internal RhinoView() => ActiveViewport = new RhinoViewport(this);

  public void Redraw() => Draw();
  public RhinoViewport ActiveViewport { get; }
  public Guid ActiveViewportID => ActiveViewport.Id;

  // Draws the visible on-screen controls, and says what each drew.
  IReadOnlyList<string> Draw() => UserInterfaceObjectBase.Shown.Select(control =>
  {
    var display = new DisplayPipeline(ActiveViewport);
    control.Draw(new DrawEventArgs(display));
    return control.GetType().Name + ": " + display.Report();
  }).ToList();

  static RhinoView Active => RhinoDoc.ActiveDoc?.Views.ActiveView;

  // Host side: a mouse event in the active view ("down", "move", "up", "click", "doubleclick"),
  // passed to the registered on-screen controls, and a redraw that reports what each drew.
  internal static void SendMouse(string kind, int x, int y, bool right)
  {
    if (Active is { } view) UserInterfaceObjectBase.Mouse(view, kind, new System.Drawing.Point(x, y), right ? MouseButton.Right : MouseButton.Left);
  }
  internal static IReadOnlyList<string> RedrawAndReport() => Active?.Draw() ?? Array.Empty<string>();
}
