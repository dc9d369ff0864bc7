// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

public partial struct Sphere
{
  public Sphere(Plane equatorialPlane, double radius) { EquatorialPlane = equatorialPlane; Radius = radius; }
  public Sphere(Point3d center, double radius) : this(new Plane(center, Vector3d.ZAxis), radius) { }
  public Plane EquatorialPlane { get; set; }
  public double Radius { get; set; }
  public Point3d Center { get => EquatorialPlane.Origin; set => EquatorialPlane = new Plane(EquatorialPlane) { Origin = value }; }
  public Point3d NorthPole => Center + EquatorialPlane.ZAxis * Radius;
  public static Sphere Unset => new(Plane.Unset, RhinoMath.UnsetValue);
  public BoundingBox BoundingBox => new(Center - new Vector3d(Radius, Radius, Radius), Center + new Vector3d(Radius, Radius, Radius));
}
