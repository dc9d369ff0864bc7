// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino;

public static partial class RhinoApp
{
  // Lets the pending UI work run, as the CAD program's message loop would, and takes an Esc that is next
  // in the input as the Escape key; idle passes wait for the program.
  public static void Wait()
  {
    Rhino.UI.Headless.HeadlessPlatform.RunPending();
    if (HostInput.PeekLine?.Invoke() is not { } next || !HostInput.IsEscape(next.Trim())) return;
    HostInput.ReadLine();
    RaiseEscapeKeyPressed();
  }
  public static void WriteLine(string message) => Console.WriteLine(message);
  public static event System.EventHandler EscapeKeyPressed;
  public static event System.EventHandler Idle;
  public static event System.EventHandler Initialized;
  // Host side: the program raises these where the CAD program would. An idle pass ends an act for undo.
  internal static void RaiseIdle()
  {
    RhinoDoc.Act++;
    Idle?.Invoke(null, EventArgs.Empty);
  }
  internal static void RaiseInitialized() => Initialized?.Invoke(null, EventArgs.Empty);
  internal static void RaiseEscapeKeyPressed() => EscapeKeyPressed?.Invoke(null, EventArgs.Empty);
}
