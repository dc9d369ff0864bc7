// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.UI;

public static partial class EtoExtensions
{
  public static Eto.Drawing.Bitmap ToEto(this System.Drawing.Bitmap bitmap) { throw new NotImplementedException(); }
  public static System.Drawing.Color ToSystemDrawing(this Eto.Drawing.Color color) { throw new NotImplementedException(); }
}
