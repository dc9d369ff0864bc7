// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.
using System.Text.Json.Nodes;

namespace Rhino;

// A plug-in's settings, kept as one JSON object in a file under the user's application-data
// folder (looked up at each use) and written at each change.
public partial class PersistentSettings
{
  /// <summary>
  /// RhinoCommon keeps these settings in memory and saves them along with the program's own
  /// settings, rather than rewriting a file on every call as this stub does.
  /// </summary>
  readonly string _name;
  internal PersistentSettings(string name) => _name = name;

  string Path => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "StandInHost", "PlugIns", _name + ".json");
  JsonObject Read()
  {
    try { return JsonNode.Parse(System.IO.File.ReadAllText(Path)) as JsonObject ?? new JsonObject(); }
    catch (System.IO.IOException) { return new JsonObject(); }
    catch (System.Text.Json.JsonException) { return new JsonObject(); }
  }
  void Set(string key, JsonNode value)
  {
    var all = Read();
    all[key] = value;
    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path));
    System.IO.File.WriteAllText(Path, all.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
  }
  bool TryGet<T>(string key, out T value)
  {
    value = default;
    return Read()[key] is JsonValue v && v.TryGetValue(out value);
  }

  public void SetBool(string key, bool value) => Set(key, value);
  public void SetColor(string key, Color value) => Set(key, $"#{value.ToArgb():X8}");
  public void SetDouble(string key, double value) => Set(key, value);
  public void SetInteger(string key, int value) => Set(key, value);
  public void SetString(string key, string value) => Set(key, value);
  public bool TryGetBool(string key, out bool value) => TryGet(key, out value);
  public bool TryGetColor(string key, out Color value)
  {
    value = Color.Empty;
    if (!TryGet(key, out string text) || text.Length != 9 || text[0] != '#'
        || !int.TryParse(text[1..], System.Globalization.NumberStyles.HexNumber, null, out int argb)) return false;
    value = Color.FromArgb(argb);
    return true;
  }
  public bool TryGetDouble(string key, out double value) => TryGet(key, out value);
  public bool TryGetInteger(string key, out int value) => TryGet(key, out value);
  public bool TryGetString(string key, out string value) => TryGet(key, out value);
}
