// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino;

public static partial class RhinoApp
{
  public static void Wait() { throw new NotImplementedException(); }
  public static void WriteLine(string message) { throw new NotImplementedException(); }
  public static event System.EventHandler EscapeKeyPressed;
  public static event System.EventHandler Idle;
  public static event System.EventHandler Initialized;
  // Host side: the program raises these where the CAD program would.
  internal static void RaiseIdle() { throw new NotImplementedException(); }
  internal static void RaiseInitialized() { throw new NotImplementedException(); }
  internal static void RaiseEscapeKeyPressed() { throw new NotImplementedException(); }
}
