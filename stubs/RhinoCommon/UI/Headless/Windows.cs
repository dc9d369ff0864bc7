// Stand-in for the CAD program's Eto platform: windows, modal dialogs, message boxes and the folder
// dialog. The modal ones ask the program's input for the user's answer (HostInput.Ask).
//
// A modal Dialog prints its title and its controls (labels, text boxes as [text], list entries with
// the selected one marked *), offers its enabled buttons, and reads answer lines until it closes:
// - a button's text clicks that button (the button takes the focus first, as a mouse click does);
// - an entry of one of its lists selects that entry;
// - an empty line is Enter: a key press on the focused control, then the DefaultButton if still open;
// - "Esc" is Escape: a key press on the focused control, then the AbortButton, then it just closes;
// - any other text is typed into its text box (focused first), replacing the text.
// The end of input counts as Escape and always closes.
using System.ComponentModel;
using System.Threading.Tasks;
using Eto;
using Eto.Drawing;
using Eto.Forms;
using Icon = Eto.Drawing.Icon;
using Point = Eto.Drawing.Point;
using Rectangle = Eto.Drawing.Rectangle;

namespace Rhino.UI.Headless;

class HWindow<TW> : HPanel<TW>, Window.IHandler where TW : Window
{
  protected bool Open;
  protected Window.ICallback WindowCb => (Window.ICallback)Callback;
  public ToolBar ToolBar { get; set; }
  public Rectangle Bounds { get => new(Location, Size); set { Location = value.Location; Size = value.Size; } }
  public double Opacity { get; set; } = 1;
  public string Title { get; set; }
  public Screen Screen => Screen.PrimaryScreen;
  public MenuBar Menu { get; set; }
  public Icon Icon { get; set; }
  public bool Resizable { get; set; } = true;
  public bool Maximizable { get; set; } = true;
  public bool Minimizable { get; set; } = true;
  public bool Closeable { get; set; } = true;
  public bool ShowInTaskbar { get; set; } = true;
  public bool Topmost { get; set; }
  public WindowState WindowState { get; set; }
  public Rectangle RestoreBounds => Bounds;
  public WindowStyle WindowStyle { get; set; }
  public float LogicalPixelSize => 1;
  public bool MovableByWindowBackground { get; set; }
  public bool AutoSize { get; set; }
  public void BringToFront() { }
  public void SendToBack() { }
  public void SetOwner(Window owner) { }

  protected void Opened()
  {
    Open = true;
    Cb.OnShown(Widget, EventArgs.Empty);
    WindowCb.OnLoadComplete(Widget, EventArgs.Empty);
  }

  public virtual void Close()
  {
    if (!Open) return;
    var e = new CancelEventArgs();
    WindowCb.OnClosing(Widget, e);
    if (e.Cancel) return;
    Open = false;
    if (Widget.Children.Contains(HeadlessPlatform.Focused)) HeadlessPlatform.Focused = null;
    WindowCb.OnClosed(Widget, EventArgs.Empty);
  }
}

class HForm : HWindow<Form>, Form.IHandler
{
  public bool ShowActivated { get; set; } = true;
  public bool CanFocus { get; set; } = true;
  public void Show()
  {
    if (Open) return;
    lock (HeadlessPlatform.OpenForms) HeadlessPlatform.OpenForms.Add(Widget);
    Opened();
  }
  public override void Close()
  {
    base.Close();
    if (!Open) lock (HeadlessPlatform.OpenForms) HeadlessPlatform.OpenForms.Remove(Widget);
  }
}

class HDialog : HWindow<Dialog>, Dialog.IHandler
{
  public DialogDisplayMode DisplayMode { get; set; }
  public Button DefaultButton { get; set; }
  public Button AbortButton { get; set; }
  public void InsertDialogButton(bool positive, int index, Button item) { }
  public void RemoveDialogButton(bool positive, int index, Button item) { }
  public Task ShowModalAsync() { ShowModal(); return Task.CompletedTask; }

  public void ShowModal()
  {
    Opened();
    HeadlessPlatform.RunPending();
    while (Open)
    {
      var controls = Widget.Children.Distinct().Where(c => c.Visible).ToList();
      var buttons = controls.OfType<Button>().Where(b => b.Enabled).ToList();
      var answer = HostInput.Ask(Describe(controls), buttons.Select(b => b.Text));
      var focused = controls.Contains(HeadlessPlatform.Focused) ? HeadlessPlatform.Focused : null;
      var button = buttons.FirstOrDefault(b => string.Equals(b.Text, answer, StringComparison.OrdinalIgnoreCase));
      var list = controls.OfType<ListControl>().FirstOrDefault(l => l.Items.Any(i => i.Text == answer));
      var box = controls.OfType<TextBox>().FirstOrDefault();
      if (HostInput.IsEscape(answer))
      {
        if (focused != null) HeadlessPlatform.Key(focused, Keys.Escape);
        if (Open) AbortButton?.PerformClick();
        if (Open) Close();
        if (answer == null) Open = false;
      }
      else if (answer == "")
      {
        if (focused != null) HeadlessPlatform.Key(focused, Keys.Enter);
        if (Open) DefaultButton?.PerformClick();
      }
      else if (button != null) { button.Focus(); button.PerformClick(); }
      else if (list != null) list.SelectedIndex = list.Items.IndexOf(list.Items.First(i => i.Text == answer));
      else if (box != null) { box.Focus(); box.Text = answer; }
      HeadlessPlatform.RunPending();
    }
  }

  string Describe(List<Control> controls)
  {
    var lines = new List<string> { Title };
    foreach (var c in controls)
    {
      if (c is Label label) lines.Add(label.Text);
      else if (c is TextBox box && lines.Count > 1) lines[^1] += " [" + box.Text + "]";
      else if (c is TextBox first) lines.Add("[" + first.Text + "]");
      else if (c is ListControl list)
        lines.AddRange(list.Items.Select((item, i) => (i == list.SelectedIndex ? " * " : "   ") + item.Text));
    }
    return string.Join(Environment.NewLine, lines);
  }
}

// Prints caption and text, offers the buttons by name; Enter takes the default button and Escape
// (or the end of input) the cancelling one.
class HMessageBox : WidgetHandler<Widget>, MessageBox.IHandler
{
  public string Text { get; set; }
  public string Caption { get; set; }
  public MessageBoxType Type { get; set; }
  public MessageBoxButtons Buttons { get; set; }
  public MessageBoxDefaultButton DefaultButton { get; set; }

  public DialogResult ShowDialog(Control parent)
  {
    var choices = Buttons switch
    {
      MessageBoxButtons.OKCancel => new[] { DialogResult.Ok, DialogResult.Cancel },
      MessageBoxButtons.YesNo => new[] { DialogResult.Yes, DialogResult.No },
      MessageBoxButtons.YesNoCancel => new[] { DialogResult.Yes, DialogResult.No, DialogResult.Cancel },
      _ => new[] { DialogResult.Ok },
    };
    var names = choices.Select(c => c == DialogResult.Ok ? "OK" : c.ToString()).ToList();
    var preferred = DefaultButton switch
    {
      MessageBoxDefaultButton.No => DialogResult.No,
      MessageBoxDefaultButton.Cancel => DialogResult.Cancel,
      _ => choices[0],
    };
    while (true)
    {
      var answer = HostInput.Ask((string.IsNullOrEmpty(Caption) ? "" : Caption + ": ") + Text, names);
      if (HostInput.IsEscape(answer)) return choices[^1];
      if (answer == "") return choices.Contains(preferred) ? preferred : choices[0];
      int at = names.FindIndex(n => string.Equals(n, answer, StringComparison.OrdinalIgnoreCase));
      if (at >= 0) return choices[at];
    }
  }
}

// Prints its title and takes a folder path; Enter keeps the current folder, Escape cancels.
class HSelectFolderDialog : WidgetHandler<SelectFolderDialog>, SelectFolderDialog.IHandler
{
  public string Title { get; set; }
  public string Directory { get; set; }

  public DialogResult ShowDialog(Window parent)
  {
    var answer = HostInput.Ask((Title ?? "Select folder") + (string.IsNullOrEmpty(Directory) ? "" : " <" + Directory + ">"), Array.Empty<string>());
    if (HostInput.IsEscape(answer) || answer == "" && string.IsNullOrEmpty(Directory)) return DialogResult.Cancel;
    if (answer != "") Directory = answer;
    return DialogResult.Ok;
  }
}
