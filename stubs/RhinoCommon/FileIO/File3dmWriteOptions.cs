// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.FileIO;

public partial class File3dmWriteOptions
{
  public File3dmWriteOptions() { }
}
