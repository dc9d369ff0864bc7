// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Commands;

public abstract partial class Command
{
  protected Command() { }
  public static bool InCommand() { throw new NotImplementedException(); }
  protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);
  public abstract string EnglishName { get; }
  // Host side: the program runs a command typed by its English name.
  internal Result Run(RhinoDoc doc) { throw new NotImplementedException(); }
}
