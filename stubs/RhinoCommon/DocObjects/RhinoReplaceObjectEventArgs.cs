// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.DocObjects;

public partial class RhinoReplaceObjectEventArgs : System.EventArgs
{
  public RhinoObject NewRhinoObject { get => throw new NotImplementedException(); }
  public RhinoObject OldRhinoObject { get => throw new NotImplementedException(); }
}
