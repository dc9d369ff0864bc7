// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.UI;

public partial class MouseState : System.EventArgs
{
  public MouseButton Button { get => throw new NotImplementedException(); }
  public Line FrustumLine { get => throw new NotImplementedException(); }
  public RhinoView View { get => throw new NotImplementedException(); }
}
