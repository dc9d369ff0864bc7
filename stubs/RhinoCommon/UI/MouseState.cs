// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.UI;

public partial class MouseState : System.EventArgs
{
  internal MouseState(RhinoView view, System.Drawing.Point point, MouseButton button)
  {
    View = view;
    Button = button;
    view.ActiveViewport.GetFrustumLine(point.X, point.Y, out Line line);
    FrustumLine = line;
  }
  public MouseButton Button { get; }
  public Line FrustumLine { get; }
  public RhinoView View { get; }
}
