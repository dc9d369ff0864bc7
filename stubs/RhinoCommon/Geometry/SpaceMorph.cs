// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

// Moves every control point or vertex of a geometry through MorphPoint.
public abstract partial class SpaceMorph
{
  // What Morph can move as it is; an extrusion or other surface kind has to become a brep first.
  public static bool IsMorphable(GeometryBase geometry) => geometry is Point or Curve or Mesh or Brep or NurbsSurface;

  public bool Morph(GeometryBase geometry)
  {
    switch (geometry)
    {
      case Point p:
        p.Location = MorphPoint(p.Location);
        break;
      case Curve c:
        if (!c.ApplyMap(MorphPoint)) return false;
        break;
      case Mesh m:
        for (int i = 0; i < m.Vertices.Count; i++)
        {
          var q = MorphPoint(m.Vertices[i]);
          m.Vertices.SetVertex(i, q.X, q.Y, q.Z);
        }
        if (m.Normals.Count > 0) m.Normals.ComputeNormals();
        m.FaceNormals.ComputeFaceNormals();
        break;
      case NurbsSurface s:
        s.MapPoints(MorphPoint);
        break;
      case Brep b:
        b.Morph(MorphPoint, PreserveStructure);
        return true;
      default:
        return false;
    }
    geometry.Changed();
    return true;
  }

  public abstract Point3d MorphPoint(Point3d point);
  public bool PreserveStructure { internal get; set; }
  public bool QuickPreview { get; set; }
  public double Tolerance { get; set; }
}
