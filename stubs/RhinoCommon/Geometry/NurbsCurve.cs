// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

public partial class NurbsCurve : Rhino.Geometry.Curve
{

  internal override System.Text.Json.Nodes.JsonObject ToJsonNode() { throw new NotImplementedException(); }
  internal static NurbsCurve FromJsonNode(System.Text.Json.Nodes.JsonObject node) { throw new NotImplementedException(); }
}
