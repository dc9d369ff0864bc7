// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.UI;

public static partial class Panels
{
  public static void ClosePanel(Type panelType) { throw new NotImplementedException(); }
  public static bool IsPanelVisible(Type panelType) { throw new NotImplementedException(); }
  public static void OpenPanel(Guid panelId) { throw new NotImplementedException(); }
  public static void OpenPanel(Type panelType) { throw new NotImplementedException(); }
  public static void RegisterPanel(PlugIn plugIn, Type panelType, string caption, Assembly iconAssembly, string iconResourceId, PanelType panelType2) { throw new NotImplementedException(); }
  // Host side: the panels that are open now, for the program to print and click.
  internal static IReadOnlyList<Eto.Forms.Panel> OpenPanels { get => throw new NotImplementedException(); }
}
