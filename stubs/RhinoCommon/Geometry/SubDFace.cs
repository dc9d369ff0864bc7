// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

public partial class SubDFace : Rhino.Geometry.SubDComponent
{
  internal SubDFace(uint id, int[] corners) : base(id) { Corners = corners; }
  // Indices of its control vertices, in order around the face.
  internal int[] Corners { get; }
}
