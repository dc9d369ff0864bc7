// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

public partial struct Transform
{
  public static Transform ChangeBasis(Plane plane0, Plane plane1) { throw new NotImplementedException(); }
  public override int GetHashCode() { throw new NotImplementedException(); }
  public static Transform PlaneToPlane(Plane plane0, Plane plane1) { throw new NotImplementedException(); }
  public static Transform Rotation(double angleRadians, Vector3d rotationAxis, Point3d rotationCenter) { throw new NotImplementedException(); }
  public static Transform Scale(Plane plane, double xScaleFactor, double yScaleFactor, double zScaleFactor) { throw new NotImplementedException(); }
  public static Transform Scale(Point3d anchor, double scaleFactor) { throw new NotImplementedException(); }
  public static Transform Translation(Vector3d motion) { throw new NotImplementedException(); }
  public static Transform Translation(double dx, double dy, double dz) { throw new NotImplementedException(); }
  public static Transform Identity { get => throw new NotImplementedException(); }
  public static Transform operator *(Transform a, Transform b) => throw new NotImplementedException();
}
