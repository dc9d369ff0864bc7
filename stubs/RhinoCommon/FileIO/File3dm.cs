// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.
using System.IO;
using System.Text.Json.Nodes;

namespace Rhino.FileIO;

// The stand-in's own model file, JSON text (not the CAD program's binary format); every member
// but "objects" may be left out, so a model can be written by hand:
// {"units":"Millimeters","tolerance":0.001,"layers":[{"name":"Default","color":"#FF000000","visible":true}],
//  "definitions":[{"name":"Block","description":"","objects":[{"attributes":{..},"geometry":{..}}]}],
//  "objects":[{"id":"<guid>","attributes":{"type":"ObjectAttributes","layer":0,..},"geometry":{"type":..},
//    "mappings":{"1":{"mapping":{"type":"TextureMapping",..},"xform":[16 numbers, row by row; what the object went through since]}}}],
//  "strings":{"section":{"entry":"value"}}}
// A block instance's geometry is {"type":"InstanceReference","definition":"Block","xform":[..]}.
public partial class File3dm : IDisposable
{
  internal readonly List<Layer> Layers = new();
  internal readonly List<InstanceDefinition> Definitions = new();
  internal readonly Dictionary<string, Dictionary<string, string>> Strings = new();

  public File3dm() { }
  // The stand-in holds no native memory, so there is nothing to release.
  public void Dispose() { }
  public static File3dm Read(string path)
  {
    try { return Parse(path); }
    catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or FormatException or InvalidOperationException)
    {
      return null;
    }
  }
  /// <summary>
  /// The write options are ignored here; in the CAD program they choose what is written, such as
  /// the file's version.
  /// </summary>
  public bool Write(string path, File3dmWriteOptions options)
  {
    try
    {
      // One member a line, and one line for each item of a list.
      var members = ToJson().Select(m => $"  \"{m.Key}\": " + (m.Value is JsonArray { Count: > 0 } list
        ? "[\n    " + string.Join(",\n    ", list.Select(n => n.ToJsonString())) + "\n  ]" : m.Value.ToJsonString()));
      File.WriteAllText(path, "{\n" + string.Join(",\n", members) + "\n}\n");
      return true;
    }
    catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
  }
  public File3dmObjectTable Objects { get; } = new();
  public File3dmSettings Settings { get; } = new();

  internal static JsonArray XformJson(Transform x) => new(Enumerable.Range(0, 16).Select(i => (JsonNode)x[i / 4, i % 4]).ToArray());
  internal static Transform XformFrom(JsonNode node)
  {
    var x = Transform.Identity;
    for (int i = 0; i < 16; i++) x[i / 4, i % 4] = (double)node[i];
    return x;
  }
  static JsonArray Array(IEnumerable<JsonNode> items) => new(items.ToArray());
  static IEnumerable<JsonObject> Items(JsonNode node) => node?.AsArray().Select(n => n.AsObject()) ?? Enumerable.Empty<JsonObject>();

  JsonObject ToJson()
  {
    var node = new JsonObject { ["units"] = Settings.ModelUnitSystem.ToString(), ["tolerance"] = Settings.ModelAbsoluteTolerance };
    if (Layers.Count > 0)
      node["layers"] = Array(Layers.Select(l =>
      {
        var layer = new JsonObject { ["name"] = l.Name, ["color"] = $"#{l.Color.ToArgb():X8}", ["visible"] = l.IsVisible };
        if (l.IsDeleted) layer["deleted"] = true;
        return layer;
      }));
    if (Definitions.Count > 0)
      node["definitions"] = Array(Definitions.Select(d => new JsonObject
      {
        ["name"] = d.Name, ["description"] = d.Description,
        ["objects"] = Array(d.Objects.Select(o => new JsonObject { ["attributes"] = o.Attributes.ToJsonNode(), ["geometry"] = o.Geometry.ToJsonNode() })),
      }));
    node["objects"] = Array(Objects.Items.Select(o =>
    {
      var entry = new JsonObject { ["id"] = o.Id.ToString(), ["attributes"] = o.Attributes.ToJsonNode(), ["geometry"] = o.Geometry.ToJsonNode() };
      if (o.Mappings.Count > 0)
        entry["mappings"] = new JsonObject(o.Mappings.Select(m =>
        {
          var mapping = new JsonObject { ["mapping"] = m.Value.Mapping.ToJsonNode() };
          if (!m.Value.Xform.IsIdentity) mapping["xform"] = XformJson(m.Value.Xform);
          return KeyValuePair.Create(m.Key.ToString(), (JsonNode)mapping);
        }));
      return entry;
    }));
    if (Strings.Count > 0)
      node["strings"] = new JsonObject(Strings.Select(s => KeyValuePair.Create(s.Key,
        (JsonNode)new JsonObject(s.Value.Select(e => KeyValuePair.Create(e.Key, (JsonNode)e.Value))))));
    return node;
  }

  static File3dm Parse(string path)
  {
    var node = JsonNode.Parse(File.ReadAllText(path)).AsObject();
    var file = new File3dm();
    if (node["units"] is JsonNode units) file.Settings.ModelUnitSystem = Enum.Parse<UnitSystem>((string)units, true);
    file.Settings.ModelAbsoluteTolerance = (double?)node["tolerance"] ?? 0.001;
    foreach (var l in Items(node["layers"]))
      file.Layers.Add(new Layer
      {
        Name = (string)l["name"],
        Color = l["color"] is JsonNode c ? Color.FromArgb(Convert.ToInt32(((string)c).TrimStart('#'), 16)) : Color.Black,
        IsVisible = (bool?)l["visible"] ?? true,
        IsDeleted = (bool?)l["deleted"] ?? false,
      });
    foreach (var d in Items(node["definitions"]))
    {
      var idef = new InstanceDefinition((string)d["name"], (string)d["description"] ?? "");
      var pieces = Items(d["objects"]).Select(file.ReadObject).ToList();
      idef.SetObjects(pieces.Select(p => p.Geometry), pieces.Select(p => p.Attributes), Transform.Identity);
      file.Definitions.Add(idef);
    }
    file.Objects.Items.AddRange(Items(node["objects"]).Select(file.ReadObject));
    if (node["strings"] is JsonObject strings)
      foreach (var (section, entries) in strings) file.Strings[section] = entries.AsObject().ToDictionary(e => e.Key, e => (string)e.Value);
    return file;
  }
  File3dmObject ReadObject(JsonObject node)
  {
    var g = node["geometry"].AsObject();
    var geometry = (string)g["type"] == "InstanceReference"
      ? new InstanceReferenceGeometry(Definitions.FirstOrDefault(d => d.Name == (string)g["definition"])
          ?? throw new FormatException($"No block definition '{g["definition"]}' before its instance."), XformFrom(g["xform"]))
      : (GeometryBase)CommonObject.FromJsonNode(g);
    var attributes = node["attributes"] is JsonObject a ? ObjectAttributes.FromJsonNode(a) : new ObjectAttributes();
    var o = new File3dmObject(geometry, attributes, node["id"] is JsonNode id ? Guid.Parse((string)id) : Guid.NewGuid());
    if (node["mappings"] is JsonObject mappings)
      foreach (var (channel, m) in mappings)
        o.Mappings[int.Parse(channel)] = (TextureMapping.FromJsonNode(m["mapping"].AsObject()),
          m["xform"] is JsonNode x ? XformFrom(x) : Transform.Identity);
    return o;
  }

  // A whole document, and back.
  internal static File3dm From(RhinoDoc doc)
  {
    var file = new File3dm();
    file.Settings.ModelUnitSystem = doc.ModelUnitSystem;
    file.Settings.ModelAbsoluteTolerance = doc.ModelAbsoluteTolerance;
    for (int i = 0; i < doc.Layers.Count; i++) file.Layers.Add(doc.Layers[i]);
    file.Definitions.AddRange(doc.InstanceDefinitions.Live);
    foreach (var o in doc.Objects)
    {
      var entry = new File3dmObject(o.Geometry, o.Attributes, o.Id);
      foreach (var (channel, m) in o.Mappings) entry.Mappings[channel] = m;
      file.Objects.Items.Add(entry);
    }
    foreach (var (section, entries) in doc.Strings.Sections) file.Strings[section] = new(entries);
    return file;
  }
  internal void LoadInto(RhinoDoc doc)
  {
    doc.ModelUnitSystem = Settings.ModelUnitSystem;
    doc.ModelAbsoluteTolerance = Settings.ModelAbsoluteTolerance;
    if (Layers.Count > 0) doc.Layers.Load(Layers);
    foreach (var d in Definitions) doc.InstanceDefinitions.Append(d);
    foreach (var entry in Objects)
    {
      var o = RhinoObject.Create(entry.Geometry, entry.Attributes);
      o.Id = entry.Id;
      foreach (var (channel, m) in entry.Mappings) o.Mappings[channel] = m;
      doc.Objects.Load(o);
    }
    doc.Groups.Count = Objects.SelectMany(o => o.Attributes.GetGroupList() ?? System.Array.Empty<int>()).DefaultIfEmpty(-1).Max() + 1;
    foreach (var (section, entries) in Strings)
      foreach (var (entry, value) in entries) doc.Strings.Put(section, entry, value);
  }
}
