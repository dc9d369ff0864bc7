// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.DocObjects.Tables;

public partial class InstanceDefinitionTableEventArgs : System.EventArgs
{
  internal InstanceDefinitionTableEventArgs(RhinoDoc doc, InstanceDefinitionTableEventType type, InstanceDefinition idef)
  {
    Document = doc; EventType = type; NewState = idef;
  }
  public RhinoDoc Document { get; }
  public InstanceDefinitionTableEventType EventType { get; }
  public InstanceDefinition NewState { get; }
}
