// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Commands;

public abstract partial class Command
{
  static int _running;
  protected Command() { }
  public static bool InCommand() => _running > 0;
  protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);
  public abstract string EnglishName { get; }
  // Host side: the program runs a command typed by its English name; a command is one act for undo.
  internal Result Run(RhinoDoc doc)
  {
    _running++;
    RhinoDoc.Act++;
    try { return RunCommand(doc, RunMode.Interactive); }
    finally
    {
      _running--;
      RhinoDoc.Act++;
    }
  }
}
