// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.DocObjects;

public partial class RhinoReplaceObjectEventArgs : System.EventArgs
{
  internal RhinoReplaceObjectEventArgs(RhinoObject oldObject, RhinoObject newObject) { OldRhinoObject = oldObject; NewRhinoObject = newObject; }
  public RhinoObject NewRhinoObject { get; }
  public RhinoObject OldRhinoObject { get; }
}
