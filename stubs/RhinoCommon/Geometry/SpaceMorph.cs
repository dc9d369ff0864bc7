// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

public abstract partial class SpaceMorph
{
  protected SpaceMorph() { }
  public static bool IsMorphable(GeometryBase geometry) { throw new NotImplementedException(); }
  public bool Morph(GeometryBase geometry) { throw new NotImplementedException(); }
  public abstract Point3d MorphPoint(Point3d point);
  public bool PreserveStructure { set => throw new NotImplementedException(); }
  public bool QuickPreview { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
  public double Tolerance { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
}
