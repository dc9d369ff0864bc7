// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.UI;

public static partial class DrawingUtilities
{
  public static Bitmap BitmapFromSvg(string svg, int width, int height) { throw new NotImplementedException(); }
}
