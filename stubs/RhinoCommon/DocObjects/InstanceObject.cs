// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.DocObjects;

public partial class InstanceObject : Rhino.DocObjects.RhinoObject
{
  internal InstanceObject(InstanceReferenceGeometry geometry, ObjectAttributes attributes) : base(geometry, attributes) { }
  internal InstanceDefinition InstanceDefinition => ((InstanceReferenceGeometry)Geometry).Definition;
}
