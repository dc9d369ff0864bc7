// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Display;

public sealed partial class DisplayPipeline
{
  public void Draw2dLine(PointF from, PointF to, Color color, float thickness) { throw new NotImplementedException(); }
  public void DrawBitmap(DisplayBitmap bitmap, int left, int top) { throw new NotImplementedException(); }
  public void DrawDot(float screenX, float screenY, string text, Color dotColor, Color textColor) { throw new NotImplementedException(); }
  public void DrawPoint(Point3d point, PointStyle style, float radius, Color color) { throw new NotImplementedException(); }
  public RhinoViewport Viewport { get => throw new NotImplementedException(); }
}
