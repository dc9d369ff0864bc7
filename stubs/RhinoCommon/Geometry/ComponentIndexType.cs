// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

public enum ComponentIndexType
{
  InvalidType = 0,
  BrepEdge = 2,
  BrepFace = 3,
  BrepTrim = 4,
  MeshTopologyEdge = 13,
  MeshFace = 14,
  InstanceDefinitionPart = 21,
  ExtrusionWallEdge = 63,
  SubdEdge = 72,
  SubdFace = 73,
}
