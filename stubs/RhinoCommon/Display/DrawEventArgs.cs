// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Display;

public partial class DrawEventArgs : System.EventArgs
{
  public DisplayPipeline Display { get => throw new NotImplementedException(); }
}
