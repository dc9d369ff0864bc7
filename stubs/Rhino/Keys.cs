// Stands in for the CAD program: a number field's keys, its spinner and its context menus, worked as a
// keyboard and mouse would.
using Eto.Drawing;
using Eto.Forms;
using Rhino.UI.Headless;

namespace Rhino;

public sealed partial class Host
{
  // Text <box> <text>: the box takes focus and the text goes in, without Enter.
  void Put(string args)
  {
    var (box, text) = Box(args);
    box.Focus();
    box.Text = text;
  }

  // Key <box> Escape|Up|Down|Enter: the box takes focus and the key is pressed in it.
  void Key(string args)
  {
    var (box, key) = Box(args);
    box.Focus();
    HeadlessPlatform.Key(box, Enum.Parse<Keys>(key, true));
  }

  // Spin <box> up|down|drag<pixels>: the spinner beside the box clicked at its top or bottom, or
  // pressed and dragged up (down for a negative number) a pixel at a time, then released.
  void Spin(string args)
  {
    var (box, how) = Box(args);
    var spinner = Spinner(box);
    var callback = HeadlessPlatform.Callback(spinner);
    bool drag = how.StartsWith("drag", StringComparison.OrdinalIgnoreCase);
    int pixels = drag ? int.Parse(how[4..]) : 0;
    var at = new PointF(spinner.Width / 2, how.Equals("down", StringComparison.OrdinalIgnoreCase) ? spinner.Height * 3 / 4 : spinner.Height / 4);
    void Send(Action<Control, MouseEventArgs> send)
    {
      HeadlessPlatform.MousePosition = at;
      send(spinner, new MouseEventArgs(MouseButtons.Primary, Keys.None, at));
    }
    HeadlessPlatform.MouseButtons = MouseButtons.Primary;
    Send(callback.OnMouseDown);
    for (int i = 0; i < Math.Abs(pixels); i++)
    {
      at.Y -= Math.Sign(pixels);
      Send(callback.OnMouseMove);
      Thread.Sleep(10);
      HeadlessPlatform.RunPending();
    }
    // The spinner reads the mouse every few milliseconds: it gets a last look before the release.
    if (drag) { Thread.Sleep(50); HeadlessPlatform.RunPending(); }
    HeadlessPlatform.MouseButtons = MouseButtons.None;
    Send(callback.OnMouseUp);
  }

  // RightClick <box> field|spinner: opens that control's context menu, for Menu.
  void RightClick(string args)
  {
    var (box, which) = Box(args);
    Control c = which.Equals("spinner", StringComparison.OrdinalIgnoreCase) ? Spinner(box) : box;
    HeadlessPlatform.Callback(c).OnMouseDown(c, new MouseEventArgs(MouseButtons.Alternate, Keys.None, new PointF(5, 5)));
  }

  // The drawn spinner that rides the box.
  static Drawable Spinner(TextBox box) =>
    box.Parent?.Controls.OfType<Drawable>().FirstOrDefault() ?? throw new ArgumentException("that box has no spinner");
}
