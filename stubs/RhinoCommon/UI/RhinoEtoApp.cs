// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.UI;

public static partial class RhinoEtoApp
{
  static Eto.Forms.Form _main;
  // The program's main window, created on first use.
  public static Eto.Forms.Window MainWindow => _main ??= new Eto.Forms.Form { Title = "Rhino" };
}
