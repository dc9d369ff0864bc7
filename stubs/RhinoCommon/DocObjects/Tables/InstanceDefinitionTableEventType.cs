// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.DocObjects.Tables;

public enum InstanceDefinitionTableEventType
{
  Added = 0,
  Deleted = 1,
  Undeleted = 2,
  Modified = 3,
}
