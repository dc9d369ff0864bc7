// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Input.Custom;

public partial class CommandLineOption
{
  public int Index { get => throw new NotImplementedException(); }
}
