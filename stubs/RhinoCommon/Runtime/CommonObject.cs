// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.
using System.Text.Json.Nodes;

namespace Rhino.Runtime;

public partial class CommonObject
{
  public static CommonObject FromJSON(string json) => JsonNode.Parse(json) is JsonObject o ? FromJsonNode(o) : null;
  public string ToJSON(SerializationOptions options) => ToJsonNode().ToJsonString();
  public bool IsValid { get => CheckValid(); }
  // The stand-in's own JSON encoding, one hand-writable object per type with a "type" member;
  // ToJSON/FromJSON and File3dm use it. FromJsonNode dispatches on "type" to the type's own reader.
  internal virtual JsonObject ToJsonNode() => throw new NotSupportedException($"{GetType().Name} has no JSON encoding.");
  internal static CommonObject FromJsonNode(JsonObject node) => (string)node["type"] switch
  {
    "Point" => Rhino.Geometry.Point.FromJsonNode(node),
    "PointCloud" => PointCloud.FromJsonNode(node),
    "LineCurve" => LineCurve.FromJsonNode(node),
    "PolylineCurve" => PolylineCurve.FromJsonNode(node),
    "NurbsCurve" => NurbsCurve.FromJsonNode(node),
    "PolyCurve" => PolyCurve.FromJsonNode(node),
    "Mesh" => Mesh.FromJsonNode(node),
    "Brep" => Brep.FromJsonNode(node),
    "NurbsSurface" => NurbsSurface.FromJsonNode(node),
    "RevSurface" => RevSurface.FromJsonNode(node),
    "Extrusion" => Extrusion.FromJsonNode(node),
    "SubD" => SubD.FromJsonNode(node),
    "ObjectAttributes" => ObjectAttributes.FromJsonNode(node),
    var t => throw new FormatException($"Unknown geometry type '{t}'."),
  };
  // Overridden where a type can be invalid; IsValid reads it.
  internal virtual bool CheckValid() => true;

  // Points as [x,y,z] arrays, for every type's encoding.
  internal static JsonArray JsonPoint(Point3d p) => new(p.X, p.Y, p.Z);
  internal static JsonArray JsonPoints(IEnumerable<Point3d> points) => new(points.Select(p => (JsonNode)JsonPoint(p)).ToArray());
  internal static Point3d PointFromJson(JsonNode node) => new((double)node[0], (double)node[1], (double)node[2]);
  internal static Point3d[] PointsFromJson(JsonNode node) => node.AsArray().Select(PointFromJson).ToArray();
}
