// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.DocObjects.Tables;

// The document's strings: entries grouped in sections, names compared without regard to case.
public sealed partial class StringTable
{
  readonly RhinoDoc _doc;
  internal readonly Dictionary<string, Dictionary<string, string>> Sections = new(StringComparer.OrdinalIgnoreCase);

  internal StringTable(RhinoDoc doc) => _doc = doc;
  public void Delete(string section, string entry)
  {
    if (GetValue(section, entry) != null) SetString(section, entry, null);
  }
  public string[] GetSectionNames() => Sections.Keys.ToArray();
  public string GetValue(string section, string entry) =>
    section != null && entry != null && Sections.TryGetValue(section, out var s) ? s.GetValueOrDefault(entry) : null;
  public string SetString(string section, string entry, string value)
  {
    if (section == null || entry == null) return null;
    var was = GetValue(section, entry);
    Put(section, entry, value);
    _doc.Record(() => Put(section, entry, was), () => Put(section, entry, value));
    return was;
  }
  internal void Put(string section, string entry, string value)
  {
    if (!Sections.TryGetValue(section, out var s)) Sections[section] = s = new(StringComparer.OrdinalIgnoreCase);
    if (value != null) s[entry] = value;
    else s.Remove(entry);
    if (s.Count == 0) Sections.Remove(section);
  }
}
