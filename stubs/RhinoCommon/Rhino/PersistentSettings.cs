// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino;

public partial class PersistentSettings
{
  public void SetBool(string key, bool value) { throw new NotImplementedException(); }
  public void SetColor(string key, Color value) { throw new NotImplementedException(); }
  public void SetDouble(string key, double value) { throw new NotImplementedException(); }
  public void SetInteger(string key, int value) { throw new NotImplementedException(); }
  public void SetString(string key, string value) { throw new NotImplementedException(); }
  public bool TryGetBool(string key, out bool value) { throw new NotImplementedException(); }
  public bool TryGetColor(string key, out Color value) { throw new NotImplementedException(); }
  public bool TryGetDouble(string key, out double value) { throw new NotImplementedException(); }
  public bool TryGetInteger(string key, out int value) { throw new NotImplementedException(); }
  public bool TryGetString(string key, out string value) { throw new NotImplementedException(); }
}
