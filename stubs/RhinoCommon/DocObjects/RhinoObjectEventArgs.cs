// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.DocObjects;

public partial class RhinoObjectEventArgs : System.EventArgs
{
  public Guid ObjectId { get => throw new NotImplementedException(); }
  public RhinoObject TheObject { get => throw new NotImplementedException(); }
}
