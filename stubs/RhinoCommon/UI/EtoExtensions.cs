// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.UI;

public static partial class EtoExtensions
{
  public static Eto.Drawing.Bitmap ToEto(this System.Drawing.Bitmap bitmap)
  {
    var eto = new Eto.Drawing.Bitmap(bitmap.Width, bitmap.Height, Eto.Drawing.PixelFormat.Format32bppRgba);
    using var data = eto.Lock();
    for (int y = 0; y < bitmap.Height; y++)
      for (int x = 0; x < bitmap.Width; x++)
        data.SetPixel(x, y, Eto.Drawing.Color.FromArgb(bitmap.GetPixel(x, y).ToArgb()));
    return eto;
  }
  public static System.Drawing.Color ToSystemDrawing(this Eto.Drawing.Color color) =>
    System.Drawing.Color.FromArgb(color.Ab, color.Rb, color.Gb, color.Bb);
}
