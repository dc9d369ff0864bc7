// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Display;

public partial class RhinoViewport
{
  public bool GetFrustumLine(double screenX, double screenY, out Line worldLine) { throw new NotImplementedException(); }
  public Point2d WorldToClient(Point3d worldPoint) { throw new NotImplementedException(); }
  public RhinoView ParentView { get => throw new NotImplementedException(); }
  public Size Size { get => throw new NotImplementedException(); }
}
