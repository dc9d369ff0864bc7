// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.UI;

public partial class UserInterfaceControl : Rhino.UI.UserInterfaceObjectBase
{
  protected UserInterfaceControl(System.Drawing.Point location, Size size) { }
}
