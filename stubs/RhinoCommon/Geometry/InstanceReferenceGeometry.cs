// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

// A block instance's geometry: its definition, placed by a transform.
public partial class InstanceReferenceGeometry : GeometryBase
{
  internal InstanceReferenceGeometry(InstanceDefinition definition, Transform xform) { Definition = definition; Xform = xform; }
  internal InstanceDefinition Definition { get; }
  internal Transform Xform { get; private set; }
  public override GeometryBase Duplicate() => new InstanceReferenceGeometry(Definition, Xform);
  internal override BoundingBox ComputeBoundingBox()
  {
    var box = BoundingBox.Empty;
    foreach (var piece in Definition.GetObjects())
    {
      var b = piece.Geometry.GetBoundingBox(Xform);
      if (b.IsValid) box.Union(b);
    }
    return box;
  }
  internal override bool ApplyTransform(Transform xform)
  {
    Xform = xform * Xform;
    return true;
  }
  internal override System.Text.Json.Nodes.JsonObject ToJsonNode() =>
    new() { ["type"] = "InstanceReference", ["definition"] = Definition.Name, ["xform"] = File3dm.XformJson(Xform) };
  internal override bool CheckValid() => Definition is { IsDeleted: false };
}
