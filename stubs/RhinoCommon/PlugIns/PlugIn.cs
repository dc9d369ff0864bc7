// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.PlugIns;

public abstract partial class PlugIn
{
  protected PlugIn() { }
  protected virtual LoadReturnCode OnLoad(ref string errorMessage) { throw new NotImplementedException(); }
  public PersistentSettings Settings { get => throw new NotImplementedException(); }
  // Host side: the program creates the plug-in and calls this, as the CAD program loads it.
  internal LoadReturnCode Load(ref string errorMessage) { throw new NotImplementedException(); }
}
