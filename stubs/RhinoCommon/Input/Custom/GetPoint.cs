// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Input.Custom;

public partial class GetPoint : Rhino.Input.Custom.GetBaseClass
{
  public GetPoint() { }
  public bool Constrain(Mesh mesh, bool allowPickingPointOffObject) { throw new NotImplementedException(); }
  public GetResult Get() { throw new NotImplementedException(); }
  public Point3d Point() { throw new NotImplementedException(); }
}
