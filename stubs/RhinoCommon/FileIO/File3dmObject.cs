// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.FileIO;

public partial class File3dmObject
{
  internal File3dmObject(GeometryBase geometry, ObjectAttributes attributes, Guid id) { Geometry = geometry; Attributes = attributes; Id = id; }
  public ObjectAttributes Attributes { get; }
  public GeometryBase Geometry { get; }
  internal Guid Id { get; }
  internal Dictionary<int, (TextureMapping Mapping, Transform Xform)> Mappings = new();
}
