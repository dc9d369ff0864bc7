// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.UI;

public static partial class DrawingUtilities
{
  // The SVG renderer is not rebuilt: a blank, transparent bitmap of the asked size.
  public static Bitmap BitmapFromSvg(string svg, int width, int height) =>
    string.IsNullOrEmpty(svg) || width <= 0 || height <= 0 ? null : new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
}
