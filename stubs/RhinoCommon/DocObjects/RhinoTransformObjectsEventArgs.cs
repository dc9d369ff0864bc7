// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.DocObjects;

public partial class RhinoTransformObjectsEventArgs : System.EventArgs
{
  internal RhinoTransformObjectsEventArgs(RhinoObject[] objects, bool copy, Transform xform, uint id)
  {
    Objects = objects; ObjectsWillBeCopied = copy; Transform = xform; TransformEventId = id;
  }
  public RhinoObject[] Objects { get; }
  public bool ObjectsWillBeCopied { get; }
  public Transform Transform { get; }
  public uint TransformEventId { get; }
}
