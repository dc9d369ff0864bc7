// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.DocObjects;

public partial class ObjectEnumeratorSettings
{
  public ObjectEnumeratorSettings() { }
  public bool DeletedObjects { internal get; set; }
  public bool HiddenObjects { internal get; set; }
  public bool IncludeGrips { internal get; set; }
  public bool IncludeLights { internal get; set; }
  public bool LockedObjects { internal get; set; } = true;
  public bool NormalObjects { internal get; set; } = true;
}
