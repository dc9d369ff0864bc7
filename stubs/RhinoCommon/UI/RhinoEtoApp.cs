// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.UI;

public static partial class RhinoEtoApp
{
  public static Eto.Forms.Window MainWindow { get => throw new NotImplementedException(); }
}
