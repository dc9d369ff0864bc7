// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.DocObjects;

public partial class ObjectAttributes : Rhino.Runtime.CommonObject
{
  public ObjectAttributes() { }
  public void AddToGroup(int groupIndex) { throw new NotImplementedException(); }
  public ObjectAttributes Duplicate() { throw new NotImplementedException(); }
  public int[] GetGroupList() { throw new NotImplementedException(); }
  public string GetUserString(string key) { throw new NotImplementedException(); }
  public bool SetUserString(string key, string value) { throw new NotImplementedException(); }
  public int LayerIndex { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
  public ActiveSpace Space { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
  public Guid ViewportId { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
  public bool Visible { set => throw new NotImplementedException(); }
  internal override System.Text.Json.Nodes.JsonObject ToJsonNode() { throw new NotImplementedException(); }
  internal static ObjectAttributes FromJsonNode(System.Text.Json.Nodes.JsonObject node) { throw new NotImplementedException(); }
}
