// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Display;

// Nothing is painted: the pipeline counts what it is asked to draw and keeps the dot texts.
public sealed partial class DisplayPipeline
{
  int _lines, _points;
  readonly List<string> _bitmaps = new(), _dots = new();

  internal DisplayPipeline(RhinoViewport viewport) => Viewport = viewport;

  public void Draw2dLine(PointF from, PointF to, Color color, float thickness) => _lines++;
  public void DrawBitmap(DisplayBitmap bitmap, int left, int top) =>
    _bitmaps.Add($"bitmap {bitmap.Bitmap.Width}x{bitmap.Bitmap.Height} at {left},{top}");
  public void DrawDot(float screenX, float screenY, string text, Color dotColor, Color textColor) => _dots.Add($"dot \"{text}\"");
  public void DrawPoint(Point3d point, PointStyle style, float radius, Color color) => _points++;
  public RhinoViewport Viewport { get; }

  internal string Report()
  {
    var parts = _bitmaps.ToList();
    if (_lines > 0) parts.Add(_lines + (_lines == 1 ? " line" : " lines"));
    if (_points > 0) parts.Add(_points + (_points == 1 ? " point" : " points"));
    parts.AddRange(_dots);
    return parts.Count == 0 ? "nothing" : string.Join(", ", parts);
  }
}
