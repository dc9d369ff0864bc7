// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.PlugIns;

public abstract partial class PlugIn
{
  PersistentSettings _settings;
  protected PlugIn() { }
  protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;
  // Kept in a settings file named after the plug-in's class.
  public PersistentSettings Settings => _settings ??= new PersistentSettings(GetType().Name);
  // Host side: the program creates the plug-in and calls this, as the CAD program loads it.
  internal LoadReturnCode Load(ref string errorMessage) => OnLoad(ref errorMessage);
}
