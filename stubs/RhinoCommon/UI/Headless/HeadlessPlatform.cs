// Stand-in for the CAD program's Eto platform: a headless one whose handlers keep their state in
// memory and raise the events the plug-in listens to. Nothing is drawn.
namespace Rhino.UI.Headless;

public partial class HeadlessPlatform : Eto.Platform
{
  public override string ID => "Headless";
  public override bool IsDesktop => true;
  // Host side: sets up the platform and its Application once.
  internal static void Start() { throw new NotImplementedException(); }
  // Host side: runs the work queued with Application.AsyncInvoke and due UITimers.
  internal static void RunPending() { throw new NotImplementedException(); }
  // Host side: the context menu shown last, for the program's Menu command.
  internal static Eto.Forms.ContextMenu LastShownMenu { get => throw new NotImplementedException(); }
}
