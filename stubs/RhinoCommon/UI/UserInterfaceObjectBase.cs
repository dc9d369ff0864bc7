// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.UI;

public abstract partial class UserInterfaceObjectBase
{
  protected virtual bool IsMouseOver(MouseState mouse) { throw new NotImplementedException(); }
  protected virtual void OnDraw(DrawEventArgs args) { throw new NotImplementedException(); }
  protected virtual void OnMouseClick(MouseState mouse) { throw new NotImplementedException(); }
  protected virtual void OnMouseDoubleClick(MouseState mouse) { throw new NotImplementedException(); }
  protected virtual void OnMouseDown(MouseState mouse) { throw new NotImplementedException(); }
  protected virtual void OnMouseEnter(MouseState mouse) { throw new NotImplementedException(); }
  protected virtual void OnMouseLeave(MouseState mouse) { throw new NotImplementedException(); }
  protected virtual void OnMouseMove(MouseState mouse) { throw new NotImplementedException(); }
  protected virtual void OnMouseUp(MouseState mouse) { throw new NotImplementedException(); }
  public bool RegisterForAllDocuments() { throw new NotImplementedException(); }
  public void Unregister() { throw new NotImplementedException(); }
  public bool BoundToActiveView { set => throw new NotImplementedException(); }
  public bool Visible { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
}
