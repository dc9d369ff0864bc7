// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino;

public partial class DocumentOpenEventArgs : System.EventArgs
{
  public bool Merge { get => throw new NotImplementedException(); }
}
