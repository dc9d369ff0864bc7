// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.DocObjects;

// A picked object, whole or one of its components.
public partial class ObjRef
{
  readonly RhinoObject _object;
  internal ObjRef(RhinoObject obj, ComponentIndex component) { _object = obj; GeometryComponentIndex = component; }
  public Curve Curve() =>
    GeometryComponentIndex.ComponentIndexType == ComponentIndexType.BrepEdge && _object?.Geometry is Brep brep
      ? GeometryComponentIndex.Index < brep.Edges.Count ? brep.Edges[GeometryComponentIndex.Index] : null
      : _object?.Geometry as Curve;
  public RhinoObject Object() => _object;
  public ComponentIndex GeometryComponentIndex { get; }
  public Guid ObjectId => _object?.Id ?? Guid.Empty;
}
