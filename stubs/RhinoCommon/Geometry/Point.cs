// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.
using System.Text.Json.Nodes;

namespace Rhino.Geometry;

public partial class Point : Rhino.Geometry.GeometryBase
{
  public Point(Point3d location) { Location = location; }
  public Point3d Location { get; set; }
  public override GeometryBase Duplicate() => new Point(Location);
  internal override BoundingBox ComputeBoundingBox() => new(new[] { Location });
  internal override bool ApplyTransform(Transform xform)
  {
    var p = Location;
    p.Transform(xform);
    Location = p;
    return true;
  }
  internal override bool CheckValid() => Location.IsValid;
  internal override JsonObject ToJsonNode() => new() { ["type"] = "Point", ["location"] = JsonPoint(Location) };
  internal static new Point FromJsonNode(JsonObject node) => new(PointFromJson(node["location"]));
}
