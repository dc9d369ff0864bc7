// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.
using System.Text.Json.Nodes;

namespace Rhino.Geometry;

public partial class PointCloud : Rhino.Geometry.GeometryBase, System.Collections.Generic.IEnumerable<Rhino.Geometry.PointCloudItem>
{
  List<Point3d> _points;

  public PointCloud(IEnumerable<Point3d> points) { _points = points.ToList(); }
  /// <summary>
  /// Items here are detached copies with a read-only Location, while RhinoCommon's items refer back
  /// into the cloud and can set Location.
  /// </summary>
  public IEnumerator<Rhino.Geometry.PointCloudItem> GetEnumerator() => _points.Select(p => new PointCloudItem(p)).GetEnumerator();
  System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

  public override GeometryBase Duplicate() => new PointCloud(_points);
  internal override BoundingBox ComputeBoundingBox() => new(_points);
  internal override bool ApplyTransform(Transform xform)
  {
    _points = _points.Select(p => { p.Transform(xform); return p; }).ToList();
    return true;
  }
  internal override bool CheckValid() => _points.Count > 0 && _points.All(p => p.IsValid);
  internal override JsonObject ToJsonNode() => new() { ["type"] = "PointCloud", ["points"] = JsonPoints(_points) };
  internal static new PointCloud FromJsonNode(JsonObject node) => new(PointsFromJson(node["points"]));
}
