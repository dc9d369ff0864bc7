using Eto.Drawing;
using Eto.Forms;

namespace CrowdControl.UI
{
  /// <summary>
  /// A padlock toggle, drawn as a body and a shackle. Closed, the body is filled and the shackle sits
  /// on it; open, the shackle is lifted and shifted to one side.
  /// </summary>
  public class LockToggle : Drawable
  {
    bool _checked;
    bool _hot;

    public LockToggle()
    {
      Width = 18;
      Height = 20;
      Cursor = Cursors.Pointer;

      MouseEnter += (s, e) => { _hot = true; Invalidate(); };
      MouseLeave += (s, e) => { _hot = false; Invalidate(); };
    }

    public bool Checked
    {
      get { return _checked; }
      set
      {
        if (_checked == value) { return; }
        _checked = value;
        Invalidate();
      }
    }

    // Raised when a click toggles the lock; setting Checked does not raise it.
    public event System.EventHandler CheckedChanged;

    protected override void OnMouseDown(MouseEventArgs e)
    {
      if (!Enabled) { base.OnMouseDown(e); return; }

      // A click toggles directly, without going through Checked, so CheckedChanged is raised even
      // though the setter never raises it.
      _checked = !_checked;
      Invalidate();
      CheckedChanged?.Invoke(this, System.EventArgs.Empty);
      e.Handled = true;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
      Graphics g = e.Graphics;
      g.AntiAlias = true;

      Color surface = BackgroundColor.A > 0 ? BackgroundColor : SystemColors.ControlBackground;
      // The weighted sum of R, G and B gives brightness from 0 to 1; below 0.5 the background
      // counts as dark, and "light" means light lines on it. For mid-grey 0.4 this gives 0.4, so
      // the lines are drawn light.
      bool light = ((0.299 * surface.R) + (0.587 * surface.G) + (0.114 * surface.B)) < 0.5;
      Color ink = light ? Color.FromGrayscale(0.62f) : Color.FromGrayscale(0.42f);
      // A disabled lock is drawn in a muted grey; otherwise a checked one uses the highlight
      // colour and an unchecked one brightens on hover.
      Color line = !Enabled
        ? (light ? Color.FromGrayscale(0.38f) : Color.FromGrayscale(0.72f))
        : _checked ? SystemColors.Highlight : (_hot ? (light ? Color.FromGrayscale(0.85f) : Color.FromGrayscale(0.20f)) : ink);

      float cx = Width / 2f;
      float bw = 10f, bh = 8f;
      float bx = cx - bw / 2f;
      // With Height 20 the body spans y 9 to 17, and the shackle arc rises to about 2.1 above it.
      float by = (Height / 2f) - 1f;   // a touch above centre, leaving room for the shackle

      RectangleF body = new RectangleF(bx, by, bw, bh);
      if (_checked) { g.FillRectangle(line, body); }
      else { g.DrawRectangle(line, body); }

      using Pen pen = new Pen(line, _checked ? 1.6f : 1.4f);
      float r = 3.2f;   // shackle radius
      if (_checked)
      {
        // The arc spans 180° from 180°, which gives the top half of the circle, sitting on the
        // body's top edge.
        RectangleF arc = new RectangleF(cx - r, by - (r * 2) + 0.5f, r * 2, r * 2);
        g.DrawArc(pen, arc, 180f, 180f);
        // Both legs run down to the top of the body.
        g.DrawLine(pen, cx - r, by - r + 0.5f, cx - r, by);
        g.DrawLine(pen, cx + r, by - r + 0.5f, cx + r, by);
      }
      else
      {
        // Open: the shackle is lifted and moved right; the left leg still reaches the body,
        // the right one hangs free.
        float lift = 2.2f;
        // Shifted 2 right and 2.2 up, the right leg stops short of the body, so the lock reads as
        // open.
        RectangleF head = new RectangleF(cx - r + 2f, by - (r * 2) - lift + 0.5f, r * 2, r * 2);
        g.DrawArc(pen, head, 180f, 180f);
        g.DrawLine(pen, cx - r + 2f, by - r - lift + 0.5f, cx - r + 2f, by);
        g.DrawLine(pen, cx + r + 2f, by - r - lift + 0.5f, cx + r + 2f, by - r + 0.5f);
      }
    }
  }
}
