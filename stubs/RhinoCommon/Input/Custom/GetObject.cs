// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Input.Custom;

public partial class GetObject : Rhino.Input.Custom.GetBaseClass
{
  public GetObject() { }
  public void EnablePreSelect(bool enable, bool ignoreUnacceptablePreselectedObjects) { throw new NotImplementedException(); }
  public GetResult Get() { throw new NotImplementedException(); }
  public GetResult GetMultiple(int minimumNumber, int maximumNumber) { throw new NotImplementedException(); }
  public ObjRef Object(int index) { throw new NotImplementedException(); }
  public void SetCustomGeometryFilter(GetObjectGeometryFilter filter) { throw new NotImplementedException(); }
  public bool DeselectAllBeforePostSelect { set => throw new NotImplementedException(); }
  public ObjectType GeometryFilter { set => throw new NotImplementedException(); }
  public int ObjectCount { get => throw new NotImplementedException(); }
  public bool SubObjectSelect { set => throw new NotImplementedException(); }
}
