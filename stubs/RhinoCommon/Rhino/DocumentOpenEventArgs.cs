// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino;

public partial class DocumentOpenEventArgs : System.EventArgs
{
  internal DocumentOpenEventArgs(bool merge) => Merge = merge;
  public bool Merge { get; }
}
