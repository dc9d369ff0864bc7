// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

public partial struct MeshFace
{
  public MeshFace(int a, int b, int c) : this(a, b, c, c) { }
  public MeshFace(int a, int b, int c, int d) { A = a; B = b; C = c; D = d; }
  public int A { get; set; }
  public int B { get; set; }
  public int C { get; set; }
  public int D { get; set; }
  public bool IsQuad { get => C != D; }
  internal int[] Corners => IsQuad ? new[] { A, B, C, D } : new[] { A, B, C };
  internal MeshFace Flipped => IsQuad ? new(A, D, C, B) : new(A, C, B);
  internal MeshFace Map(int[] map) => new(map[A], map[B], map[C], map[D]);
}
