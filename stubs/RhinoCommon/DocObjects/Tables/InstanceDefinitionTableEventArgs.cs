// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.DocObjects.Tables;

public partial class InstanceDefinitionTableEventArgs : System.EventArgs
{
  public RhinoDoc Document { get => throw new NotImplementedException(); }
  public InstanceDefinitionTableEventType EventType { get => throw new NotImplementedException(); }
  public InstanceDefinition NewState { get => throw new NotImplementedException(); }
}
