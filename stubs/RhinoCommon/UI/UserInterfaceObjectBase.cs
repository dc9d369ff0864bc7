// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.UI;

// Controls drawn in the views. Registered ones that are visible are drawn on each redraw and take
// the mouse the way the CAD program hands it out: the topmost (last registered) control the mouse
// is over gets enter and leave as the hover changes, and the one that took a press keeps the moves
// and the release; a press and release on one control is a click.
public abstract partial class UserInterfaceObjectBase
{
  static readonly List<UserInterfaceObjectBase> Registry = new();
  static UserInterfaceObjectBase _hover, _captured;
  static MouseButton _held;

  protected virtual bool IsMouseOver(MouseState mouse) => false;
  protected virtual void OnDraw(DrawEventArgs args) { }
  protected virtual void OnMouseClick(MouseState mouse) { }
  protected virtual void OnMouseDoubleClick(MouseState mouse) { }
  protected virtual void OnMouseDown(MouseState mouse) { }
  protected virtual void OnMouseEnter(MouseState mouse) { }
  protected virtual void OnMouseLeave(MouseState mouse) { }
  protected virtual void OnMouseMove(MouseState mouse) { }
  protected virtual void OnMouseUp(MouseState mouse) { }
  public bool RegisterForAllDocuments()
  {
    if (!Registry.Contains(this)) Registry.Add(this);
    return true;
  }
  public void Unregister()
  {
    Registry.Remove(this);
    if (_hover == this) _hover = null;
    if (_captured == this) _captured = null;
  }
  public bool BoundToActiveView { internal get; set; }
  public bool Visible { get; set; }

  internal static IReadOnlyList<UserInterfaceObjectBase> Shown => Registry.Where(c => c.Visible).ToList();
  internal void Draw(DrawEventArgs args) => OnDraw(args);

  internal static void Mouse(RhinoView view, string kind, System.Drawing.Point point, MouseButton button)
  {
    MouseState State(MouseButton b) => new(view, point, b);
    switch (kind.ToLowerInvariant())
    {
      case "move":
        var moved = State(_held);
        if (_captured == null) Hover(moved);
        (_captured ?? _hover)?.OnMouseMove(moved);
        break;
      case "down":
        _held = button;
        Headless.HeadlessPlatform.MouseButtons = button == MouseButton.Right ? Eto.Forms.MouseButtons.Alternate : Eto.Forms.MouseButtons.Primary;
        var pressed = State(button);
        Hover(pressed);
        _captured = _hover;
        _captured?.OnMouseDown(pressed);
        break;
      case "up":
        _held = MouseButton.None;
        Headless.HeadlessPlatform.MouseButtons = Eto.Forms.MouseButtons.None;
        var released = State(button);
        var target = _captured;
        _captured = null;
        target?.OnMouseUp(released);
        if (target != null && target.IsMouseOver(released)) target.OnMouseClick(released);
        Hover(State(MouseButton.None));
        break;
      case "click":
        Mouse(view, "down", point, button);
        Mouse(view, "up", point, button);
        break;
      case "doubleclick":
        Mouse(view, "click", point, button);
        _hover?.OnMouseDoubleClick(State(button));
        break;
      default:
        throw new ArgumentException("Unknown mouse event: " + kind);
    }
  }

  static void Hover(MouseState mouse)
  {
    var over = Shown.LastOrDefault(c => c.IsMouseOver(mouse));
    if (over == _hover) return;
    _hover?.OnMouseLeave(mouse);
    _hover = over;
    over?.OnMouseEnter(mouse);
  }
}
