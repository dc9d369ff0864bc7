// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.DocObjects;

public enum ObjectType
{
  None = 0,
  Point = 1,
  PointSet = 2,
  Curve = 4,
  Surface = 8,
  Brep = 16,
  Mesh = 32,
  InstanceReference = 4096,
  SubD = 262144,
  EdgeFilter = 4194304,
  MeshEdge = 33554432,
  Extrusion = 1073741824,
}
