// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.DocObjects.Tables;

public enum InstanceDefinitionTableEventType
{
  Modified = 3,
}
