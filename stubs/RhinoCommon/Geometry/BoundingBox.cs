// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

public partial struct BoundingBox
{
  public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }

  public BoundingBox(IEnumerable<Point3d> points)
  {
    this = Empty;
    foreach (var p in points) Union(p);
  }

  public Point3d Min { get; set; }
  public Point3d Max { get; set; }
  public static BoundingBox Empty => new(new Point3d(1, 1, 1), new Point3d(-1, -1, -1));
  public static BoundingBox Unset => new(Point3d.Unset, Point3d.Unset);
  public bool IsValid => Min.IsValid && Max.IsValid && Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;
  public Point3d Center => (Min + Max) / 2;
  public Vector3d Diagonal => Max - Min;

  public bool Contains(Point3d point) => IsValid && point.IsValid &&
    Min.X <= point.X && point.X <= Max.X && Min.Y <= point.Y && point.Y <= Max.Y && Min.Z <= point.Z && point.Z <= Max.Z;

  public void Inflate(double amount)
  {
    if (!IsValid) return;
    var d = new Vector3d(amount, amount, amount);
    (Min, Max) = (Min - d, Max + d);
  }

  public void Union(Point3d point)
  {
    if (!point.IsValid) return;
    if (!IsValid) { Min = Max = point; return; }
    Min = new Point3d(Math.Min(Min.X, point.X), Math.Min(Min.Y, point.Y), Math.Min(Min.Z, point.Z));
    Max = new Point3d(Math.Max(Max.X, point.X), Math.Max(Max.Y, point.Y), Math.Max(Max.Z, point.Z));
  }

  public void Union(BoundingBox other)
  {
    if (!other.IsValid) return;
    if (!IsValid) { this = other; return; }
    Union(other.Min);
    Union(other.Max);
  }

  public override string ToString() => $"{Min} - {Max}";
}
