// Stand-in for the CAD program's Eto platform: a headless one whose handlers keep their state in
// memory and raise the events the plug-in listens to. Nothing is drawn; a paint is only recorded.
using System.Collections.Concurrent;
using System.Diagnostics;
using Eto;
using Eto.Drawing;
using Eto.Forms;
using Bitmap = Eto.Drawing.Bitmap;
using Font = Eto.Drawing.Font;
using Graphics = Eto.Drawing.Graphics;
using Pen = Eto.Drawing.Pen;
using PointF = Eto.Drawing.PointF;
using RectangleF = Eto.Drawing.RectangleF;
using Size = Eto.Drawing.Size;
using SolidBrush = Eto.Drawing.SolidBrush;
using SystemColors = Eto.Drawing.SystemColors;

namespace Rhino.UI.Headless;

public partial class HeadlessPlatform : Eto.Platform
{
  public override string ID => "Headless";
  public override bool IsDesktop => true;

  public HeadlessPlatform()
  {
    Add<Application.IHandler>(() => new HApplication());
    Add<Panel.IHandler>(() => new HPanel<Panel>());
    Add<Drawable.IHandler>(() => new HDrawable());
    Add<Scrollable.IHandler>(() => new HScrollable());
    Add<Expander.IHandler>(() => new HExpander());
    Add<Splitter.IHandler>(() => new HSplitter());
    Add<TableLayout.IHandler>(() => new HTableLayout());
    Add<PixelLayout.IHandler>(() => new HPixelLayout());
    Add<Label.IHandler>(() => new HLabel());
    Add<Button.IHandler>(() => new HButton());
    Add<CheckBox.IHandler>(() => new HCheckBox());
    Add<TextBox.IHandler>(() => new HTextBox());
    Add<DropDown.IHandler>(() => new HDropDown());
    Add<ListBox.IHandler>(() => new HListBox());
    Add<TreeGridView.IHandler>(() => new HTreeGridView());
    Add<GridColumn.IHandler>(() => new HGridColumn());
    Add<TextBoxCell.IHandler>(() => new HTextBoxCell());
    Add<NumericStepper.IHandler>(() => new HNumericStepper());
    Add<ColorPicker.IHandler>(() => new HColorPicker());
    Add<ImageView.IHandler>(() => new HImageView());
    Add<ContextMenu.IHandler>(() => new HContextMenu());
    Add<ButtonMenuItem.IHandler>(() => new HButtonMenuItem());
    Add<CheckMenuItem.IHandler>(() => new HCheckMenuItem());
    Add<SeparatorMenuItem.IHandler>(() => new HSeparatorMenuItem());
    Add<Dialog.IHandler>(() => new HDialog());
    Add<Form.IHandler>(() => new HForm());
    Add<MessageBox.IHandler>(() => new HMessageBox());
    Add<SelectFolderDialog.IHandler>(() => new HSelectFolderDialog());
    Add<UITimer.IHandler>(() => new HUITimer());
    Add<Cursor.IHandler>(() => new HCursor());
    Add<Mouse.IHandler>(() => new HMouse());
    Add<Screen.IScreensHandler>(() => new HScreens());
    Add<Screen.IHandler>(() => new HScreen());
    Add<SystemColors.IHandler>(() => new HSystemColors());
    Add<Font.IHandler>(() => new HFont());
    Add<Bitmap.IHandler>(() => new HBitmap());
    Add<GraphicsPath.IHandler>(() => new HGraphicsPath());
    Add<SolidBrush.IHandler>(() => new HSolidBrush());
    Add<Pen.IHandler>(() => new HPen());
  }

  static readonly object s_lock = new();
  static HeadlessPlatform s_platform;
  static readonly ConcurrentQueue<Action> s_queue = new();
  static readonly Stopwatch s_clock = Stopwatch.StartNew();
  internal static readonly List<HUITimer> Timers = new();
  // The control that has the keyboard focus; one for the whole platform.
  internal static Control Focused;
  // Forms shown and not yet closed, for the program and the tests to reach.
  internal static readonly List<Form> OpenForms = new();
  // Where the mouse is, in screen space, and which buttons are down.
  internal static PointF MousePosition;
  internal static MouseButtons MouseButtons;

  // Host side: sets up the platform and its Application once; a thread that calls it later joins it.
  internal static void Start()
  {
    lock (s_lock)
    {
      if (s_platform == null)
      {
        s_platform = new HeadlessPlatform();
        new Application(s_platform) { UIThreadCheckMode = UIThreadCheckMode.None };
      }
      Platform.Initialize(s_platform);
    }
  }

  internal static double Now => s_clock.Elapsed.TotalSeconds;
  internal static void Enqueue(Action action) => s_queue.Enqueue(action);

  // Host side: runs the work queued with Application.AsyncInvoke and due UITimers.
  internal static void RunPending()
  {
    for (int n = s_queue.Count; n > 0 && s_queue.TryDequeue(out var action); n--) action();
    HUITimer[] timers;
    lock (Timers) timers = Timers.ToArray();
    foreach (var t in timers) t.Tick(Now);
  }

  // Host side: the context menu shown last and still open, for the program's Menu command.
  internal static ContextMenu LastShownMenu { get; set; }

  // Host side: a control shown in its host: PreLoad, Load, then LoadComplete from the queue.
  internal static void Load(Control control)
  {
    control.AttachNative();
    RunPending();
  }

  internal static void Unload(Control control)
  {
    if (control.Loaded) control.DetachNative();
  }

  internal static Control.ICallback Callback(Control c) => (Control.ICallback)((ICallbackSource)c).Callback;

  internal static void Focus(Control c)
  {
    var old = Focused;
    if (old == c) return;
    Focused = c;
    if (old != null) Callback(old).OnLostFocus(old, EventArgs.Empty);
    if (c != null) Callback(c).OnGotFocus(c, EventArgs.Empty);
  }

  // A key pressed on a control.
  internal static void Key(Control c, Keys key) => Callback(c).OnKeyDown(c, new KeyEventArgs(key, KeyEventType.KeyDown));

  // Host side: a drawn control painted once through its paint callback, at its size or, where it
  // has none, at 200 × 190; gives the texts and images it drew.
  internal static List<string> Paint(Drawable d)
  {
    if (d.Width < 0 || d.Height < 0) d.Size = new Size(d.Width < 0 ? 200 : d.Width, d.Height < 0 ? 190 : d.Height);
    var recorder = new HGraphics();
    using (var graphics = new Graphics(recorder))
      ((Drawable.ICallback)Callback(d)).OnPaint(d, new PaintEventArgs(graphics, new RectangleF(d.Size)));
    return recorder.Drawn;
  }
}
