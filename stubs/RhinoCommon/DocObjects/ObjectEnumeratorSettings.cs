// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.DocObjects;

public partial class ObjectEnumeratorSettings
{
  public ObjectEnumeratorSettings() { }
  public bool DeletedObjects { set => throw new NotImplementedException(); }
  public bool HiddenObjects { set => throw new NotImplementedException(); }
  public bool IncludeGrips { set => throw new NotImplementedException(); }
  public bool IncludeLights { set => throw new NotImplementedException(); }
  public bool LockedObjects { set => throw new NotImplementedException(); }
  public bool NormalObjects { set => throw new NotImplementedException(); }
}
