// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.UI;

// Registered panel classes are created on first open, loaded when shown and unloaded when closed. A
// plug-in loaded again (the program run again in-process) registers afresh and gets a new panel.
public static partial class Panels
{
  static readonly HashSet<Type> Registered = new();
  static readonly Dictionary<Type, Eto.Forms.Panel> Created = new();
  static readonly List<Type> Visible = new();

  public static void ClosePanel(Type panelType)
  {
    if (!Visible.Remove(panelType)) return;
    Rhino.UI.Headless.HeadlessPlatform.Unload(Created[panelType]);
  }
  public static bool IsPanelVisible(Type panelType) => Visible.Contains(panelType);
  public static void OpenPanel(Guid panelId)
  {
    Type type = Registered.FirstOrDefault(t => t.GUID == panelId);
    if (type != null) OpenPanel(type);
  }
  public static void OpenPanel(Type panelType)
  {
    if (!Registered.Contains(panelType) || Visible.Contains(panelType)) return;
    if (!Created.TryGetValue(panelType, out var panel))
      Created[panelType] = panel = (Eto.Forms.Panel)Activator.CreateInstance(panelType);
    Visible.Add(panelType);
    Rhino.UI.Headless.HeadlessPlatform.Load(panel);
  }
  public static void RegisterPanel(PlugIn plugIn, Type panelType, string caption, Assembly iconAssembly, string iconResourceId, PanelType panelType2)
  {
    Registered.Add(panelType);
    Created.Remove(panelType);
  }
  // Host side: the panels that are open now, for the program to print and click.
  internal static IReadOnlyList<Eto.Forms.Panel> OpenPanels => Visible.Select(t => Created[t]).ToList();
}
