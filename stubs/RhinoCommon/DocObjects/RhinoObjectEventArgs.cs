// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.DocObjects;

public partial class RhinoObjectEventArgs : System.EventArgs
{
  internal RhinoObjectEventArgs(RhinoObject obj) => TheObject = obj;
  public Guid ObjectId => TheObject.Id;
  public RhinoObject TheObject { get; }
}
