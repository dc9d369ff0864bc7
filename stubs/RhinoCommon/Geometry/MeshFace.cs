// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

public partial struct MeshFace
{
  public int A { get => throw new NotImplementedException(); }
  public int B { get => throw new NotImplementedException(); }
  public int C { get => throw new NotImplementedException(); }
  public int D { get => throw new NotImplementedException(); }
  public bool IsQuad { get => throw new NotImplementedException(); }
}
