// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

public partial class Surface : Rhino.Geometry.GeometryBase
{
  public bool ClosestPoint(Point3d testPoint, out double u, out double v) { throw new NotImplementedException(); }
  public Interval Domain(int direction) { throw new NotImplementedException(); }
  public bool IsSingular(int side) { throw new NotImplementedException(); }
  public Point3d PointAt(double u, double v) { throw new NotImplementedException(); }
  public Brep ToBrep() { throw new NotImplementedException(); }
  public NurbsSurface ToNurbsSurface() { throw new NotImplementedException(); }
  public bool TryGetCone(out Cone cone, double tolerance) { throw new NotImplementedException(); }
  public bool TryGetCylinder(out Cylinder cylinder, double tolerance) { throw new NotImplementedException(); }
  public bool TryGetSphere(out Sphere sphere, double tolerance) { throw new NotImplementedException(); }
  public bool TryGetTorus(out Torus torus, double tolerance) { throw new NotImplementedException(); }
}
