/*
 * Toggles the Crowd Control panel. Each run closes the panel if Rhino reports it visible and opens
 * it otherwise, then echoes which it did to the command line.
 */
using CrowdControl.UI;
using Rhino;
using Rhino.Commands;
using Rhino.UI;

namespace CrowdControl
{
  /// <summary>Toggles the Crowd Control panel from a command.</summary>
  public class CrowdControlCommand : Command
  {
    public CrowdControlCommand()
    {
      Instance = this;
    }

    public static CrowdControlCommand Instance { get; private set; }

    public override string EnglishName => "CrowdControl";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      // The panel is identified by its type, the same type the plug-in registers on load.
      var id = typeof(CrowdControlPanel);
      if (Panels.IsPanelVisible(id))
      {
        Panels.ClosePanel(id);
        RhinoApp.WriteLine("Crowd Control panel closed.");
      }
      else
      {
        Panels.OpenPanel(id);
        RhinoApp.WriteLine("Crowd Control panel opened.");
      }
      return Result.Success;
    }
  }
}
