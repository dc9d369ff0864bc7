// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.DocObjects;

public partial class RhinoAfterTransformObjectsEventArgs : System.EventArgs
{
  public uint TransformEventId { get => throw new NotImplementedException(); }
}
