// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

public partial struct BoundingBox
{
  public bool Contains(Point3d point) { throw new NotImplementedException(); }
  public void Inflate(double amount) { throw new NotImplementedException(); }
  public void Union(BoundingBox other) { throw new NotImplementedException(); }
  public void Union(Point3d point) { throw new NotImplementedException(); }
  public Point3d Center { get => throw new NotImplementedException(); }
  public Vector3d Diagonal { get => throw new NotImplementedException(); }
  public static BoundingBox Empty { get => throw new NotImplementedException(); }
  public bool IsValid { get => throw new NotImplementedException(); }
  public Point3d Max { get => throw new NotImplementedException(); }
  public Point3d Min { get => throw new NotImplementedException(); }
  public static BoundingBox Unset { get => throw new NotImplementedException(); }
}
