// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.DocObjects;

public partial class RhinoTransformObjectsEventArgs : System.EventArgs
{
  public RhinoObject[] Objects { get => throw new NotImplementedException(); }
  public bool ObjectsWillBeCopied { get => throw new NotImplementedException(); }
  public Transform Transform { get => throw new NotImplementedException(); }
  public uint TransformEventId { get => throw new NotImplementedException(); }
}
