// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.DocObjects;

public partial class ObjRef
{
  public Curve Curve() { throw new NotImplementedException(); }
  public RhinoObject Object() { throw new NotImplementedException(); }
  public ComponentIndex GeometryComponentIndex { get => throw new NotImplementedException(); }
  public Guid ObjectId { get => throw new NotImplementedException(); }
}
