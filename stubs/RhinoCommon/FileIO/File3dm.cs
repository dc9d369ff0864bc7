// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.FileIO;

public partial class File3dm
{
  public File3dm() { }
  public static File3dm Read(string path) { throw new NotImplementedException(); }
  public bool Write(string path, File3dmWriteOptions options) { throw new NotImplementedException(); }
  public File3dmObjectTable Objects { get => throw new NotImplementedException(); }
  public File3dmSettings Settings { get => throw new NotImplementedException(); }
}
