// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Display;

public partial class DisplayBitmap
{
  public DisplayBitmap(Bitmap bitmap) => Bitmap = bitmap;
  internal Bitmap Bitmap { get; }
}
