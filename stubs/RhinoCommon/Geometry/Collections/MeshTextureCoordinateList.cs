// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry.Collections;

public partial class MeshTextureCoordinateList
{
  readonly Mesh _m;
  internal MeshTextureCoordinateList(Mesh mesh) { _m = mesh; }
  public int Add(double s, double t) => Add(new Point2f((float)s, (float)t));
  public int Add(Point2f tc) { _m.TC.Add(tc); return _m.TC.Count - 1; }
  public int Count { get => _m.TC.Count; }
  public Point2f this[int index] { get => _m.TC[index]; set => _m.TC[index] = value; }
}
