// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.
using System.Text.Json.Nodes;

namespace Rhino.DocObjects;

public partial class ObjectAttributes : Rhino.Runtime.CommonObject
{
  List<int> _groups = new();
  Dictionary<string, string> _strings = new();

  public ObjectAttributes() { }
  public string Name { get; set; }
  public void AddToGroup(int groupIndex) { if (groupIndex >= 0 && !_groups.Contains(groupIndex)) _groups.Add(groupIndex); }
  public ObjectAttributes Duplicate()
  {
    var a = (ObjectAttributes)MemberwiseClone();
    a._groups = new(_groups);
    a._strings = new(_strings);
    return a;
  }
  public int[] GetGroupList() => _groups.Count == 0 ? null : _groups.ToArray();
  public string GetUserString(string key) => key != null && _strings.TryGetValue(key, out var v) ? v : null;
  public bool SetUserString(string key, string value)
  {
    if (string.IsNullOrEmpty(key)) return false;
    if (value == null) _strings.Remove(key); else _strings[key] = value;
    return true;
  }
  internal IReadOnlyDictionary<string, string> UserStrings => _strings;
  internal void RemapGroups(Func<int, int> map) => _groups = _groups.Select(map).ToList();
  public int LayerIndex { get; set; }
  public ActiveSpace Space { get; set; } = ActiveSpace.ModelSpace;
  public Guid ViewportId { get; set; }
  /// <summary>
  /// Here the getter is internal, unlike RhinoCommon, where ObjectAttributes.Visible can also be
  /// read publicly.
  /// </summary>
  public bool Visible { internal get; set; } = true;

  internal override JsonObject ToJsonNode()
  {
    var strings = new JsonObject();
    foreach (var (k, v) in _strings) strings[k] = v;
    var node = new JsonObject { ["type"] = "ObjectAttributes", ["layer"] = LayerIndex };
    if (Name != null) node["name"] = Name;
    if (!Visible) node["visible"] = false;
    if (_groups.Count > 0) node["groups"] = new JsonArray(_groups.Select(g => (JsonNode)g).ToArray());
    if (_strings.Count > 0) node["strings"] = strings;
    if (Space != ActiveSpace.ModelSpace) node["space"] = (int)Space;
    if (ViewportId != Guid.Empty) node["viewport"] = ViewportId.ToString();
    return node;
  }
  internal static new ObjectAttributes FromJsonNode(JsonObject node)
  {
    var a = new ObjectAttributes
    {
      Name = (string)node["name"],
      LayerIndex = (int?)node["layer"] ?? 0,
      Visible = (bool?)node["visible"] ?? true,
      Space = (ActiveSpace)((int?)node["space"] ?? 1),
      ViewportId = node["viewport"] is JsonNode id ? Guid.Parse((string)id) : Guid.Empty,
    };
    if (node["groups"] is JsonArray groups) foreach (var g in groups) a.AddToGroup((int)g);
    if (node["strings"] is JsonObject strings) foreach (var (k, v) in strings) a._strings[k] = (string)v;
    return a;
  }
}
