// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.DocObjects.Tables;

public sealed partial class StringTable
{
  public void Delete(string section, string entry) { throw new NotImplementedException(); }
  public string[] GetSectionNames() { throw new NotImplementedException(); }
  public string GetValue(string section, string entry) { throw new NotImplementedException(); }
  public string SetString(string section, string entry, string value) { throw new NotImplementedException(); }
}
