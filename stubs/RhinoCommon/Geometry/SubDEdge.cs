// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

public partial class SubDEdge : Rhino.Geometry.SubDComponent
{
  readonly SubD _subd;
  internal SubDEdge(SubD subd, uint id, int a, int b) : base(id) { _subd = subd; A = a; B = b; }
  internal int A { get; }
  internal int B { get; }
  internal int FaceCount;
  public NurbsCurve ToNurbsCurve(bool clampEnds) => new Polyline(new[] { ControlNetLine.From, ControlNetLine.To }).ToNurbsCurve();
  public Line ControlNetLine { get => new(_subd.Points[A], _subd.Points[B]); }
  public SubDEdgeTag Tag { get; set; }
}
