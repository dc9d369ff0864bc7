// Stand-in for the CAD program's Eto platform: the application, timers, menus and the drawing
// services (fonts, cursors, screens, colours, in-memory bitmaps, a graphics that records what is
// painted).
using System.IO;
using System.Runtime.InteropServices;
using Eto;
using Eto.Drawing;
using Eto.Forms;
using Bitmap = Eto.Drawing.Bitmap;
using Brush = Eto.Drawing.Brush;
using Color = Eto.Drawing.Color;
using Command = Eto.Forms.Command;
using Font = Eto.Drawing.Font;
using FontFamily = Eto.Drawing.FontFamily;
using FontStyle = Eto.Drawing.FontStyle;
using Graphics = Eto.Drawing.Graphics;
using Image = Eto.Drawing.Image;
using Pen = Eto.Drawing.Pen;
using PixelFormat = Eto.Drawing.PixelFormat;
using PointF = Eto.Drawing.PointF;
using Rectangle = Eto.Drawing.Rectangle;
using RectangleF = Eto.Drawing.RectangleF;
using Size = Eto.Drawing.Size;
using SizeF = Eto.Drawing.SizeF;
using SolidBrush = Eto.Drawing.SolidBrush;
using SystemFonts = Eto.Drawing.SystemFonts;
using SystemColors = Eto.Drawing.SystemColors;

namespace Rhino.UI.Headless;

// AsyncInvoke queues the work for HeadlessPlatform.RunPending; Invoke runs it at once.
class HApplication : WidgetHandler<Application>, Application.IHandler
{
  public bool QuitIsSupported => false;
  public Keys CommonModifier => Keys.Control;
  public Keys AlternateModifier => Keys.Alt;
  public string BadgeLabel { get; set; }
  public bool IsActive => true;
  public Theme Theme { get; set; }
  public void Attach(object context) { }
  /// <summary>
  /// Run makes one pass over the queued work and due timers and then returns, unlike Eto's Run,
  /// which keeps the main loop going until the application quits.
  /// </summary>
  public void Run() => HeadlessPlatform.RunPending();
  public void RunIteration() => HeadlessPlatform.RunPending();
  public void Quit() { }
  /// <summary>
  /// Opening a link does nothing here, whereas Eto hands it to the system to open.
  /// </summary>
  public void Open(string url) { }
  /// <summary>
  /// The action runs at once on the calling thread, whereas a desktop Eto platform runs it on the
  /// UI thread.
  /// </summary>
  public void Invoke(Action action) => action();
  public void AsyncInvoke(Action action) => HeadlessPlatform.Enqueue(action);
  public void OnMainFormChanged() { }
  public void Restart() { }
}

// Elapses from HeadlessPlatform.RunPending once its Interval (seconds) has passed since the last time.
class HUITimer : WidgetHandler<UITimer>, UITimer.IHandler
{
  double _due;
  public double Interval { get; set; } = 1;
  public void Start()
  {
    _due = HeadlessPlatform.Now + Interval;
    lock (HeadlessPlatform.Timers) if (!HeadlessPlatform.Timers.Contains(this)) HeadlessPlatform.Timers.Add(this);
  }
  public void Stop() { lock (HeadlessPlatform.Timers) HeadlessPlatform.Timers.Remove(this); }
  internal void Tick(double now)
  {
    if (now < _due) return;
    _due = now + Interval;
    ((UITimer.ICallback)Callback).OnElapsed(Widget, EventArgs.Empty);
  }
}

// Showing prints the items one a line, ticked ones [x], disabled ones so marked, a sub-menu's items
// indented under it, and keeps the menu open for the program's Menu command.
class HContextMenu : WidgetHandler<ContextMenu>, ContextMenu.IHandler
{
  public ContextMenuSystemItems IncludeSystemItems { get; set; }
  public void Show(Control relativeTo, PointF? location)
  {
    Print(Widget.Items, 1);
    HeadlessPlatform.LastShownMenu = Widget;
  }
  static void Print(IEnumerable<MenuItem> items, int depth)
  {
    foreach (var i in items.Where(i => i.Visible))
    {
      Console.WriteLine(new string(' ', 2 * depth) + (i is SeparatorMenuItem ? "-"
        : $"{(i is CheckMenuItem { Checked: true } ? "[x] " : "")}{i.Text}{(i.Enabled ? "" : " (disabled)")}"));
      if (i is ButtonMenuItem b) Print(b.Items, depth + 1);
    }
  }
  public void AddMenu(int index, MenuItem item) { }
  public void RemoveMenu(MenuItem item) { }
  public void Clear() { }
}

class HMenuItem<TW> : WidgetHandler<TW>, MenuItem.IHandler where TW : MenuItem
{
  public Keys Shortcut { get; set; }
  public string Text { get; set; }
  public string ToolTip { get; set; }
  public bool Enabled { get; set; } = true;
  public bool Visible { get; set; } = true;
  public void CreateFromCommand(Command command) { }
  public override void AttachEvent(string id) { }
}

class HButtonMenuItem : HMenuItem<ButtonMenuItem>, ButtonMenuItem.IHandler
{
  public Image Image { get; set; }
  public void AddMenu(int index, MenuItem item) { }
  public void RemoveMenu(MenuItem item) { }
  public void Clear() { }
}

class HCheckMenuItem : HMenuItem<CheckMenuItem>, CheckMenuItem.IHandler
{
  bool _checked;
  public bool Checked
  {
    get => _checked;
    set { if (_checked == value) return; _checked = value; ((CheckMenuItem.ICallback)Callback).OnCheckedChanged(Widget, EventArgs.Empty); }
  }
}

class HSeparatorMenuItem : HMenuItem<SeparatorMenuItem>, SeparatorMenuItem.IHandler { }

class HCursor : WidgetHandler<Cursor>, Cursor.IHandler
{
  public void Create(CursorType type) { }
  public void Create(Image image, PointF hotspot) { }
  public void Create(string fileName) { }
  public void Create(Stream stream) { }
}

class HMouse : WidgetHandler<Widget>, Mouse.IHandler
{
  public PointF Position { get => HeadlessPlatform.MousePosition; set => HeadlessPlatform.MousePosition = value; }
  public MouseButtons Buttons => HeadlessPlatform.MouseButtons;
  /// <summary>
  /// The cursor is ignored, so the pointer shape never changes, unlike Eto, which sets it on
  /// screen.
  /// </summary>
  public void SetCursor(Cursor cursor) { }
}

class HScreens : WidgetHandler<Widget>, Screen.IScreensHandler
{
  static Screen s_primary;
  /// <summary>
  /// There is only ever this one screen.
  /// </summary>
  public Screen PrimaryScreen => s_primary ??= new Screen(new HScreen());
  public IEnumerable<Screen> Screens => new[] { PrimaryScreen };
}

class HScreen : WidgetHandler<Screen>, Screen.IHandler
{
  public float Scale => 1;
  public float RealScale => 1;
  public int BitsPerPixel => 32;
  /// <summary>
  /// The screen always reports a fixed 1920 × 1080 area at scale 1, whatever displays the machine
  /// has. GetImage gives null, where Eto would give a capture of that area.
  /// </summary>
  public RectangleF Bounds => new(0, 0, 1920, 1080);
  public RectangleF WorkingArea => Bounds;
  public bool IsPrimary => true;
  public Image GetImage(RectangleF rect) => null;
}

class HSystemColors : WidgetHandler<Widget>, SystemColors.IHandler
{
  /// <summary>
  /// These colours are fixed, whereas Eto reads them from the operating system's theme.
  /// </summary>
  public Color DisabledText => Color.FromGrayscale(0.55f);
  public Color ControlText => Color.FromGrayscale(0);
  public Color HighlightText => Color.FromGrayscale(1);
  public Color Control => Color.FromGrayscale(0.94f);
  public Color ControlBackground => Color.FromGrayscale(1);
  public Color Highlight => Color.FromArgb(0, 120, 215);
  public Color WindowBackground => Color.FromGrayscale(1);
  public Color SelectionText => Color.FromGrayscale(1);
  public Color Selection => Color.FromArgb(0, 120, 215);
  public Color LinkText => Color.FromArgb(0, 102, 204);
}

// A font is its size and style; text measures at a fixed advance per character.
class HFont : WidgetHandler<Font>, Font.IHandler
{
  public float Size { get; private set; } = 9;
  public FontStyle FontStyle { get; private set; }
  public FontDecoration FontDecoration { get; private set; }
  public string FamilyName => "Headless";
  public FontFamily Family => null;
  public FontTypeface Typeface => null;
  public float XHeight => Size * 0.5f;
  public float Ascent => Size * 0.8f;
  public float Descent => Size * 0.2f;
  public float LineHeight => Size * 1.2f;
  public float Leading => Size * 0.2f;
  public float Baseline => Size * 0.8f;
  public float UnderlinePosition => Size * 0.1f;
  public float UnderlineThickness => Size * 0.05f;
  public void Create(FontFamily family, float size, FontStyle style, FontDecoration decoration) => (Size, FontStyle, FontDecoration) = (size, style, decoration);
  public void Create(FontTypeface typeface, float size, FontDecoration decoration) => (Size, FontDecoration) = (size, decoration);
  public void Create(SystemFont systemFont, float? size, FontDecoration decoration) =>
    (Size, FontStyle, FontDecoration) = (size ?? 9, systemFont == SystemFont.Bold ? FontStyle.Bold : FontStyle.None, decoration);
  /// <summary>
  /// Width is the number of characters × size × 0.6, whatever the letters are. For example, "abc"
  /// at size 10 measures 18 wide and 12 (LineHeight) high, where a real font would measure each
  /// glyph.
  /// </summary>
  public SizeF MeasureString(string text) => new((text ?? "").Length * Size * 0.6f, LineHeight);
}

// A bitmap is an ARGB pixel buffer; PNG and other files are read through System.Drawing.
class HBitmap : WidgetHandler<Bitmap>, Bitmap.IHandler
{
  int _width, _height;
  int[] _pixels = Array.Empty<int>();
  public Size Size => new(_width, _height);

  public void Create(int width, int height, PixelFormat pixelFormat) => (_width, _height, _pixels) = (width, height, new int[width * height]);
  public void Create(int width, int height, Graphics graphics) => Create(width, height, PixelFormat.Format32bppRgba);
  public void Create(string fileName) { using var s = File.OpenRead(fileName); Create(s); }
  public void Create(Stream stream)
  {
    using var bmp = new System.Drawing.Bitmap(stream);
    Create(bmp.Width, bmp.Height, PixelFormat.Format32bppRgba);
    var data = bmp.LockBits(new System.Drawing.Rectangle(0, 0, _width, _height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
    for (int y = 0; y < _height; y++) Marshal.Copy(data.Scan0 + y * data.Stride, _pixels, y * _width, _width);
    bmp.UnlockBits(data);
  }
  // Nothing resizes, clones or writes an image here.
  public void Create(Image image, int width, int height, ImageInterpolation interpolation) => throw new NotSupportedException();
  public void Save(string fileName, ImageFormat format) => throw new NotSupportedException();
  public void Save(Stream stream, ImageFormat format) => throw new NotSupportedException();
  public Bitmap Clone(Rectangle? rectangle) => throw new NotSupportedException();

  public Color GetPixel(int x, int y) => Color.FromArgb(_pixels[y * _width + x]);
  public BitmapData Lock() => new HBitmapData(Widget, this, GCHandle.Alloc(_pixels, GCHandleType.Pinned));
  public void Unlock(BitmapData bitmapData) => ((HBitmapData)bitmapData).Pin.Free();

  class HBitmapData(Image image, HBitmap bitmap, GCHandle pin)
    : BitmapData(image, pin.AddrOfPinnedObject(), bitmap._width * 4, 32, bitmap, false)
  {
    internal GCHandle Pin = pin;
    public override int TranslateArgbToData(int argb) => argb;
    public override int TranslateDataToArgb(int bitmapData) => bitmapData;
    public override Color GetPixel(int x, int y) => Color.FromArgb(bitmap._pixels[y * bitmap._width + x]);
    public override void SetPixel(int x, int y, Color color) => bitmap._pixels[y * bitmap._width + x] = color.ToArgb();
  }
}

// Paints nothing: records each text drawn (in quotes) and each image (as its drawn size) in Drawn.
// Shapes are taken and dropped; what no OnPaint of the plug-in calls is not supported.
class HGraphics : WidgetHandler<Graphics>, Graphics.IHandler
{
  internal readonly List<string> Drawn = new();
  public bool AntiAlias { get; set; }
  public void DrawText(Font font, Brush brush, float x, float y, string text) => Drawn.Add($"\"{text}\"");
  public void DrawImage(Image image, float x, float y, float width, float height) => Drawn.Add($"image {width:0}x{height:0}");
  public SizeF MeasureString(Font font, string text) => font.MeasureString(text);
  public void DrawLine(Pen pen, float startx, float starty, float endx, float endy) { }
  public void DrawRectangle(Pen pen, float x, float y, float width, float height) { }
  public void FillRectangle(Brush brush, float x, float y, float width, float height) { }
  public void DrawArc(Pen pen, float x, float y, float width, float height, float startAngle, float sweepAngle) { }
  public void FillPath(Brush brush, IGraphicsPath path) { }
  public float PointsPerPixel => throw new NotSupportedException();
  public PixelOffsetMode PixelOffsetMode { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
  public ImageInterpolation ImageInterpolation { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
  public bool IsRetained => throw new NotSupportedException();
  public IMatrix CurrentTransform => throw new NotSupportedException();
  public RectangleF ClipBounds => throw new NotSupportedException();
  public void CreateFromImage(Bitmap image) => throw new NotSupportedException();
  public void DrawLines(Pen pen, IEnumerable<PointF> points) => throw new NotSupportedException();
  public void DrawPolygon(Pen pen, IEnumerable<PointF> points) => throw new NotSupportedException();
  public void FillEllipse(Brush brush, float x, float y, float width, float height) => throw new NotSupportedException();
  public void DrawEllipse(Pen pen, float x, float y, float width, float height) => throw new NotSupportedException();
  public void FillPie(Brush brush, float x, float y, float width, float height, float startAngle, float sweepAngle) => throw new NotSupportedException();
  public void DrawPath(Pen pen, IGraphicsPath path) => throw new NotSupportedException();
  public void DrawImage(Image image, float x, float y) => throw new NotSupportedException();
  public void DrawImage(Image image, RectangleF source, RectangleF destination) => throw new NotSupportedException();
  public void DrawText(FormattedText formattedText, PointF location) => throw new NotSupportedException();
  public void Flush() => throw new NotSupportedException();
  public void TranslateTransform(float offsetX, float offsetY) => throw new NotSupportedException();
  public void RotateTransform(float angle) => throw new NotSupportedException();
  public void ScaleTransform(float scaleX, float scaleY) => throw new NotSupportedException();
  public void MultiplyTransform(IMatrix matrix) => throw new NotSupportedException();
  public void SaveTransform() => throw new NotSupportedException();
  public void RestoreTransform() => throw new NotSupportedException();
  public void SetClip(RectangleF rectangle) => throw new NotSupportedException();
  public void SetClip(IGraphicsPath path) => throw new NotSupportedException();
  public void ResetClip() => throw new NotSupportedException();
  public void Clear(SolidBrush brush) => throw new NotSupportedException();
}

// A filled polygon is painted as a path of lines; the path keeps nothing, as the graphics draws none.
class HGraphicsPath : GraphicsPath.IHandler
{
  public object ControlObject => this;
  public void AddLines(IEnumerable<PointF> points) { }
  public void Dispose() { }
  public RectangleF Bounds => throw new NotSupportedException();
  public FillMode FillMode { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
  public bool IsEmpty => throw new NotSupportedException();
  public PointF CurrentPoint => throw new NotSupportedException();
  public void AddLine(float startX, float startY, float endX, float endY) => throw new NotSupportedException();
  public void LineTo(float x, float y) => throw new NotSupportedException();
  public void MoveTo(float x, float y) => throw new NotSupportedException();
  public void AddArc(float x, float y, float width, float height, float startAngle, float sweepAngle) => throw new NotSupportedException();
  public void AddBezier(PointF start, PointF control1, PointF control2, PointF end) => throw new NotSupportedException();
  public void AddCurve(IEnumerable<PointF> points, float tension) => throw new NotSupportedException();
  public void AddEllipse(float x, float y, float width, float height) => throw new NotSupportedException();
  public void AddRectangle(float x, float y, float width, float height) => throw new NotSupportedException();
  public void AddPath(IGraphicsPath path, bool connect) => throw new NotSupportedException();
  public void Transform(IMatrix matrix) => throw new NotSupportedException();
  public void StartFigure() => throw new NotSupportedException();
  public void CloseFigure() => throw new NotSupportedException();
  public IGraphicsPath Clone() => throw new NotSupportedException();
  public bool FillContains(PointF point) => throw new NotSupportedException();
  public bool StrokeContains(Pen pen, PointF point) => throw new NotSupportedException();
}

// A brush is its colour and a pen its brush and thickness; nothing reads them back.
class HSolidBrush : SolidBrush.IHandler
{
  public object Create(Color color) => color;
  /// <summary>
  /// Reading the colour back throws NotSupportedException, unlike Eto, which returns the brush's
  /// colour.
  /// </summary>
  public Color GetColor(SolidBrush widget) => throw new NotSupportedException();
  public void SetColor(SolidBrush widget, Color color) => throw new NotSupportedException();
}

class HPen : Pen.IHandler
{
  public object Create(Brush brush, float thickness) => (brush, thickness);
  public Brush GetBrush(Pen widget) => throw new NotSupportedException();
  public float GetThickness(Pen widget) => throw new NotSupportedException();
  public void SetThickness(Pen widget, float thickness) => throw new NotSupportedException();
  public PenLineJoin GetLineJoin(Pen widget) => throw new NotSupportedException();
  public void SetLineJoin(Pen widget, PenLineJoin lineJoin) => throw new NotSupportedException();
  public PenLineCap GetLineCap(Pen widget) => throw new NotSupportedException();
  public void SetLineCap(Pen widget, PenLineCap lineCap) => throw new NotSupportedException();
  public float GetMiterLimit(Pen widget) => throw new NotSupportedException();
  public void SetMiterLimit(Pen widget, float miterLimit) => throw new NotSupportedException();
  public void SetDashStyle(Pen widget, DashStyle dashStyle) => throw new NotSupportedException();
}
