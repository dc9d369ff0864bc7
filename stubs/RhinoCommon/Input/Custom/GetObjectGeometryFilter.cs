// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Input.Custom;

public delegate bool GetObjectGeometryFilter(Rhino.DocObjects.RhinoObject rhObject, Rhino.Geometry.GeometryBase geometry, Rhino.Geometry.ComponentIndex componentIndex);
