// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Display;

public partial class DrawEventArgs : System.EventArgs
{
  internal DrawEventArgs(DisplayPipeline display) => Display = display;
  public DisplayPipeline Display { get; }
}
