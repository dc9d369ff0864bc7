// Stands in for the CAD program: the open panel and windows read as text, and worked as a mouse and
// keyboard would.
using System.Globalization;
using Eto.Forms;
using Rhino.UI;
using Rhino.UI.Headless;

namespace Rhino;

public sealed partial class Host
{
  // A visible control, the line it shows on, its row's caption and the label just before it.
  sealed record Leaf(Control Control, int Line, string Caption, string Before);

  sealed class Walker
  {
    public readonly List<Leaf> Leaves = new();
    int _line;
    string _caption = "", _before = "";

    public void Walk(Control c, bool inRow)
    {
      if (c == null || !c.Visible) return;
      if (c is Expander x)
      {
        Add(x, inRow);
        if (x.Expanded) Walk(x.Content, inRow);
      }
      else if (c is Window w)
      {
        Add(w, inRow);
        Walk(w.Content, inRow);
      }
      // A row inside a row (a window's columns of rows) is a row of its own.
      else if (c is StackLayout { Orientation: Orientation.Horizontal } row)
      {
        _line++;
        _before = "";
        // A row starts with its caption; a row with an empty one carries on the row above.
        if (row.Items.FirstOrDefault()?.Control is not Label first) _caption = "";
        else if (first.Text != "") _caption = first.Text;
        foreach (var k in row.Controls) Walk(k, true);
        _line++;
      }
      else if (c is Container box and not Drawable) foreach (var k in box.Controls) Walk(k, inRow);
      else Add(c, inRow);
    }

    void Add(Control c, bool inRow)
    {
      if (!inRow) { _line++; _caption = ""; }
      Leaves.Add(new Leaf(c, _line, _caption, _before));
      if (c is Label { Text: not "" } l) _before = l.Text;
      if (!inRow) _line++;
    }
  }

  static List<Leaf> Leaves()
  {
    var walker = new Walker();
    foreach (var panel in Panels.OpenPanels) walker.Walk(panel, false);
    lock (HeadlessPlatform.OpenForms) foreach (var form in HeadlessPlatform.OpenForms) walker.Walk(form, false);
    return walker.Leaves;
  }

  static string Describe(Control c)
  {
    string off = c.Enabled ? "" : " (disabled)";
    return c switch
    {
      Label l => string.IsNullOrEmpty(l.Text) ? null : l.Text.Replace("\n", " "),
      Button b => $"[{b.Text}]{off}",
      CheckBox b => $"[{(b.Checked == true ? "x" : " ")}] {b.Text}{off}",
      DropDown d => $"{Current(d)} v{off}",
      TextBox t => $"|{t.Text}|{off}",
      NumericStepper s => s.Value.ToString("F" + s.DecimalPlaces, CultureInfo.InvariantCulture) + off,
      ColorPicker p => $"#{p.Value.ToArgb():X8}{off}",
      Expander x => $"{(x.Expanded ? "v" : ">")} {(x.Header as Label)?.Text}",
      Window w => w.Title,
      Drawable d => Drawn(d),
      _ => null,
    };
  }

  // A drawn control painted once: a lock toggle's state, then the texts and images it drew.
  static string Drawn(Drawable d)
  {
    var drawn = HeadlessPlatform.Paint(d);
    if (Locked(d) is bool on) drawn.Insert(0, on ? "(locked)" : "(unlocked)");
    return drawn.Count > 0 ? string.Join("  ", drawn) : null;
  }

  // A lock toggle's state (a drawn control with a Checked property), or null for any other control.
  static bool? Locked(Control c) => c is Drawable ? c.GetType().GetProperty("Checked")?.GetValue(c) as bool? : null;

  static string Current(DropDown d) => d.SelectedIndex >= 0 && d.SelectedIndex < d.Items.Count ? d.Items[d.SelectedIndex].Text : "";

  static IEnumerable<ITreeGridItem> Items(object store) => store as IEnumerable<ITreeGridItem> ?? Array.Empty<ITreeGridItem>();

  static string NodeText(ITreeGridItem i) => (i as TreeGridItem)?.Values?.FirstOrDefault()?.ToString() ?? "";

  // The tree as a user sees it: open folders show their contents, ">" marks the selection.
  void PrintTree(TreeGridView tree, IEnumerable<ITreeGridItem> items, int depth)
  {
    foreach (var i in items)
    {
      bool folder = i is TreeGridItem { Children.Count: > 0 };
      _out.WriteLine($"{(ReferenceEquals(tree.SelectedItem, i) ? ">" : " ")} {new string(' ', 2 * depth)}{(folder ? i.Expanded ? "- " : "+ " : "")}{NodeText(i)}");
      if (folder && i.Expanded) PrintTree(tree, Items(((TreeGridItem)i).Children), depth + 1);
    }
  }

  void PrintPanel()
  {
    var leaves = Leaves();
    if (leaves.Count == 0) { _out.WriteLine("No panel is open."); return; }
    foreach (var line in leaves.GroupBy(l => l.Line))
    {
      if (line.First().Control is TreeGridView tree) { PrintTree(tree, Items(tree.DataStore), 0); continue; }
      var text = string.Join("  ", line.Select(l => Describe(l.Control)).Where(t => t != null));
      if (text != "") _out.WriteLine(text);
    }
  }

  static string Plain(string s) => (s ?? "").Replace("…", "").Replace("...", "").Trim();

  static bool Same(string a, string b) => string.Equals(Plain(a), Plain(b), StringComparison.OrdinalIgnoreCase);

  // An entry matches by its text, or by its first words up to a space, a colon or "…": "Grid"
  // matches "Grid (rows aligned)", "Custom" matches "Custom: 0.25…".
  static bool Starts(string text, string entry)
  {
    string t = Plain(text), e = Plain(entry);
    return Same(t, e) || t.Length > e.Length && t.StartsWith(e, StringComparison.OrdinalIgnoreCase) && " :".Contains(t[e.Length]);
  }

  // A control by its text, or by its row's caption and its text ("Guide Set…").
  static T Find<T>(string text, Func<T, string> textOf) where T : Control
  {
    var found = Leaves().Where(l => l.Control is T).ToList();
    var leaf = found.FirstOrDefault(l => Same(textOf((T)l.Control), text))
      ?? found.FirstOrDefault(l => Same(l.Caption + " " + textOf((T)l.Control), text));
    return (T)leaf?.Control ?? throw new ArgumentException($"nothing called '{text}' in the panel");
  }

  void Click(string text)
  {
    var b = Find<Button>(text, b => b.Text);
    if (b.Enabled) b.PerformClick();
    else _out.WriteLine($"{b.Text} is disabled.");
  }

  // Check <text> [on|off]: a check box by its text, a row's lock by the row's caption, or a
  // folding section by its heading.
  void Check(string args)
  {
    var words = args.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
    bool? want = words[^1].ToLowerInvariant() switch { "on" => true, "off" => false, _ => null };
    if (want != null) words.RemoveAt(words.Count - 1);
    string text = string.Join(" ", words);
    var leaves = Leaves();
    if (leaves.FirstOrDefault(l => l.Control is Expander x && Same((x.Header as Label)?.Text, text))?.Control is Expander section)
    {
      section.Expanded = want ?? !section.Expanded;
      return;
    }
    var lockToggle = leaves.FirstOrDefault(l => Locked(l.Control) != null && Same(l.Caption, text))?.Control;
    if (lockToggle != null)
    {
      if (want != Locked(lockToggle)) HeadlessPlatform.Callback(lockToggle).OnMouseDown(lockToggle, new MouseEventArgs(MouseButtons.Primary, Keys.None, new Eto.Drawing.PointF(5, 5)));
      return;
    }
    var box = Find<CheckBox>(text, c => c.Text);
    if (!box.Enabled) { _out.WriteLine($"{box.Text} is disabled."); return; }
    box.Checked = want ?? box.Checked != true;
  }

  // Choose <caption> <entry>: a drop-down by the label before it, or by what it shows now.
  void Choose(string args)
  {
    var words = args.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    for (int k = 1; k < words.Length; k++)
    {
      string caption = string.Join(" ", words[..k]), entry = string.Join(" ", words[k..]);
      var d = (DropDown)Leaves().FirstOrDefault(l => l.Control is DropDown d && (Same(l.Before, caption) || Same(Current(d), caption)))?.Control;
      if (d == null) continue;
      var callback = (DropDown.ICallback)HeadlessPlatform.Callback(d);
      callback.OnDropDownOpening(d, EventArgs.Empty);
      int i = d.Items.ToList().FindIndex(item => Starts(item.Text, entry));
      if (i >= 0) d.SelectedIndex = i;
      callback.OnDropDownClosed(d, EventArgs.Empty);
      if (i < 0) _out.WriteLine($"{caption} has no entry '{entry}'.");
      return;
    }
    throw new ArgumentException($"no drop-down for '{args}'");
  }

  // Type <caption> [X|Y|Z] <value>: the text goes into the box and Enter is pressed; a stepper takes
  // the number; a value #RRGGBB or #AARRGGBB goes to a colour picker.
  void Type(string args)
  {
    bool colour = args.Split(' ', StringSplitOptions.RemoveEmptyEntries)[^1].StartsWith('#');
    switch (Field(args, c => colour ? c is ColorPicker : c is TextBox or NumericStepper))
    {
      case (TextBox box, var value):
        box.Text = value;
        HeadlessPlatform.Key(box, Keys.Enter);
        break;
      case (NumericStepper stepper, var value): stepper.Value = double.Parse(value, CultureInfo.InvariantCulture); break;
      case (ColorPicker picker, var value): picker.Value = Eto.Drawing.Color.Parse(value); break;
    }
  }

  static (TextBox, string) Box(string args)
  {
    var (box, word) = Field(args, c => c is TextBox);
    return ((TextBox)box, word);
  }

  // "<caption> [X|Y|Z] <word>": a field of that kind by its row's caption (and the axis label before it
  // where the row has several), or by the label before it, or by a caption that itself ends in X, Y or
  // Z ("Spacing X"); and the last word.
  static (Control, string) Field(string args, Func<Control, bool> kind)
  {
    var words = args.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    string value = words[^1], axis = words.Length > 2 && words[^2].Length == 1 && "XYZxyz".Contains(words[^2]) ? words[^2] : null;
    string caption = string.Join(" ", words[..^(axis == null ? 1 : 2)]), whole = string.Join(" ", words[..^1]);
    bool Fits(Leaf l, string caption, string axis) => Same(l.Caption, caption) && (axis == null || Same(l.Before, axis)) || axis == null && Same(l.Before, caption);
    var fields = Leaves().Where(l => kind(l.Control)).ToList();
    var field = fields.FirstOrDefault(l => Fits(l, caption, axis))?.Control ?? fields.FirstOrDefault(l => Fits(l, whole, null))?.Control
      ?? throw new ArgumentException($"no box for '{args}'");
    return (field, value);
  }

  // Tree <item or folder>: opens the folders above it and selects it.
  void Tree(string text)
  {
    var tree = (TreeGridView)Leaves().First(l => l.Control is TreeGridView).Control;
    var path = new List<ITreeGridItem>();
    bool Seek(IEnumerable<ITreeGridItem> items)
    {
      foreach (var i in items)
      {
        path.Add(i);
        string name = NodeText(i);
        int count = name.IndexOf("  (", StringComparison.Ordinal);
        if (Same(name, text) || count > 0 && Same(name[..count], text)) return true;
        if (i is TreeGridItem t && Seek(Items(t.Children))) return true;
        path.RemoveAt(path.Count - 1);
      }
      return false;
    }
    if (!Seek(Items(tree.DataStore))) throw new ArgumentException($"no '{text}' in the library");
    foreach (var folder in path.SkipLast(1)) folder.Expanded = true;
    tree.SelectedItem = path[^1];
  }

  // Menu <item>: an item of the context menu still open, or of the panel's own context menus; a
  // pick closes the open one.
  void Menu(string text)
  {
    MenuItem Seek(IEnumerable<MenuItem> items) =>
      items?.FirstOrDefault(i => i is not SeparatorMenuItem && Starts(i.Text, text))
      ?? items?.OfType<ButtonMenuItem>().Select(b => Seek(b.Items)).FirstOrDefault(i => i != null);
    var item = Seek(HeadlessPlatform.LastShownMenu?.Items)
      ?? Leaves().Select(l => Seek(l.Control.ContextMenu?.Items)).FirstOrDefault(i => i != null)
      ?? throw new ArgumentException($"no menu item '{text}'");
    HeadlessPlatform.LastShownMenu = null;
    if (item.Enabled) item.PerformClick();
    else _out.WriteLine($"{item.Text} is disabled.");
  }
}
