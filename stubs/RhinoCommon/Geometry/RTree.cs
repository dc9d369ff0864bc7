// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

// Points kept sorted by X, so a search scans only the box's X range.
public partial class RTree
{
  readonly List<(Point3d p, int id)> _items = new();

  public bool Insert(Point3d point, int elementId)
  {
    var i = Lower(point.X);
    while (i < _items.Count && _items[i].p.X == point.X) i++;
    _items.Insert(i, (point, elementId));
    return true;
  }
  public bool Search(BoundingBox box, EventHandler<RTreeEventArgs> callback)
  {
    for (int i = Lower(box.Min.X); i < _items.Count && _items[i].p.X <= box.Max.X; i++)
      if (box.Contains(_items[i].p)) callback?.Invoke(this, new RTreeEventArgs(_items[i].id));
    return true;
  }
  int Lower(double x)
  {
    int lo = 0, hi = _items.Count;
    while (lo < hi)
    {
      var mid = (lo + hi) / 2;
      if (_items[mid].p.X < x) lo = mid + 1; else hi = mid;
    }
    return lo;
  }
}
