// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Runtime;

public partial class CommonObject
{
  public static CommonObject FromJSON(string json) { throw new NotImplementedException(); }
  public string ToJSON(SerializationOptions options) { throw new NotImplementedException(); }
  public bool IsValid { get => throw new NotImplementedException(); }
}
