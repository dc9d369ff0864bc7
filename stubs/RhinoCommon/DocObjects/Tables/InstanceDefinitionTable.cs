// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.DocObjects.Tables;

public sealed partial class InstanceDefinitionTable
{
  public int Add(string name, string description, Point3d basePoint, IEnumerable<GeometryBase> geometry, IEnumerable<ObjectAttributes> attributes) { throw new NotImplementedException(); }
  public bool Delete(int idefIndex, bool deleteReferences, bool quiet) { throw new NotImplementedException(); }
  public InstanceDefinition Find(string instanceDefinitionName) { throw new NotImplementedException(); }
  public bool Modify(InstanceDefinition idef, string newName, string newDescription, bool quiet) { throw new NotImplementedException(); }
  public bool ModifyGeometry(int idefIndex, IEnumerable<GeometryBase> newGeometry, IEnumerable<ObjectAttributes> newAttributes) { throw new NotImplementedException(); }
  public InstanceDefinition this[int index] { get => throw new NotImplementedException(); }
}
