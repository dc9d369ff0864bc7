// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.FileIO;

public partial class File3dmObject
{
  public ObjectAttributes Attributes { get => throw new NotImplementedException(); }
  public GeometryBase Geometry { get => throw new NotImplementedException(); }
}
