// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Runtime;

public partial class CommonObject
{
  public static CommonObject FromJSON(string json) { throw new NotImplementedException(); }
  public string ToJSON(SerializationOptions options) { throw new NotImplementedException(); }
  public bool IsValid { get => throw new NotImplementedException(); }
  // The stand-in's own JSON encoding, one hand-writable object per type with a "type" member;
  // ToJSON/FromJSON and File3dm use it. FromJsonNode dispatches on "type" to the type's own reader.
  internal virtual System.Text.Json.Nodes.JsonObject ToJsonNode() { throw new NotImplementedException(); }
  internal static CommonObject FromJsonNode(System.Text.Json.Nodes.JsonObject node) { throw new NotImplementedException(); }
  // Overridden where a type can be invalid; IsValid reads it.
  internal virtual bool CheckValid() { throw new NotImplementedException(); }
}
