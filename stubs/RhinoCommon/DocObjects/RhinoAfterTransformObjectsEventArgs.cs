// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.DocObjects;

public partial class RhinoAfterTransformObjectsEventArgs : System.EventArgs
{
  internal RhinoAfterTransformObjectsEventArgs(uint id) => TransformEventId = id;
  public uint TransformEventId { get; }
}
