// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Input.Custom;

// Takes a typed point "x,y,z"; held to the constraining mesh, it lands on the mesh's closest point.
public partial class GetPoint : Rhino.Input.Custom.GetBaseClass
{
  Mesh _mesh;
  bool _allowOff;
  Point3d _point = Point3d.Unset;

  public GetPoint() { }
  public bool Constrain(Mesh mesh, bool allowPickingPointOffObject)
  {
    (_mesh, _allowOff) = (mesh, allowPickingPointOffObject);
    return mesh != null;
  }
  public GetResult Get() => Ask(answer =>
  {
    if (!HostInput.TryPoint(answer, out _point))
    {
      Console.WriteLine("Type a point as x,y,z.");
      return null;
    }
    if (_mesh != null && !_allowOff && _mesh.ClosestPoint(_point) is { IsValid: true } onMesh) _point = onMesh;
    return GetResult.Point;
  });
  public Point3d Point() => _point;
}
