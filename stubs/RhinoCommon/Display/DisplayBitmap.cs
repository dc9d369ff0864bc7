// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Display;

public partial class DisplayBitmap : IDisposable
{
  public DisplayBitmap(Bitmap bitmap) => Bitmap = bitmap;
  internal Bitmap Bitmap { get; }
  public void Dispose() => Bitmap.Dispose();
}
