// Stand-in for the CAD program's Eto platform: control handlers whose state lives in memory and
// whose setters raise the change events a native control would.
using System.Collections.Specialized;
using Eto;
using Eto.Drawing;
using Eto.Forms;
using Color = Eto.Drawing.Color;
using Command = Eto.Forms.Command;
using Graphics = Eto.Drawing.Graphics;
using Font = Eto.Drawing.Font;
using Image = Eto.Drawing.Image;
using Point = Eto.Drawing.Point;
using PointF = Eto.Drawing.PointF;
using Rectangle = Eto.Drawing.Rectangle;
using Size = Eto.Drawing.Size;
using SizeF = Eto.Drawing.SizeF;

namespace Rhino.UI.Headless;

class HControl<TW> : WidgetHandler<TW>, Control.IHandler where TW : Control
{
  Size _size = new(-1, -1);
  bool _enabled = true;
  protected Control.ICallback Cb => (Control.ICallback)Callback;
  /// <summary>
  /// No native events are hooked, so mouse and key events never arrive. Only the change events
  /// raised by the setters in this file ever fire, unlike on a native platform.
  /// </summary>
  public override void AttachEvent(string id) { }

  public Size Size
  {
    get => _size;
    set { if (_size == value) return; _size = value; Cb.OnSizeChanged(Widget, EventArgs.Empty); }
  }
  public int Width { get => _size.Width; set => Size = new Size(value, _size.Height); }
  public int Height { get => _size.Height; set => Size = new Size(_size.Width, value); }
  public Size MinimumSize { get; set; }
  public bool Enabled
  {
    get => _enabled;
    set { if (_enabled == value) return; _enabled = value; Cb.OnEnabledChanged(Widget, EventArgs.Empty); }
  }
  public bool Visible { get; set; } = true;
  public bool HasFocus => HeadlessPlatform.Focused == Widget;
  public void Focus() => HeadlessPlatform.Focus(Widget);
  public Color BackgroundColor { get; set; }
  public Color TextColor { get; set; }
  public Font Font { get; set; }
  public Padding Padding { get; set; }
  public TextAlignment TextAlignment { get; set; }
  public string ToolTip { get; set; }
  public Cursor Cursor { get; set; }
  public ContextMenu ContextMenu { get; set; }
  public Point Location { get; set; }
  public int TabIndex { get; set; }
  public bool TabStop { get; set; } = true;
  public bool AllowDrop { get; set; }
  public bool IsMouseCaptured => false;
  public IEnumerable<string> SupportedPlatformCommands => Enumerable.Empty<string>();
  public IEnumerable<Control> VisualControls => Widget is Container c ? c.Controls.Where(x => x != null) : Enumerable.Empty<Control>();
  /// <summary>
  /// Nothing is redrawn, so a Drawable's Paint event is never raised here. On a native platform,
  /// invalidating a control schedules a paint.
  /// </summary>
  public void Invalidate(bool invalidateChildren) { }
  public void Invalidate(Rectangle rect, bool invalidateChildren) { }
  public void SuspendLayout() { }
  public void ResumeLayout() { }
  public void OnPreLoad(EventArgs e) { }
  public void OnLoad(EventArgs e) { }
  public void OnLoadComplete(EventArgs e) { }
  public void OnUnLoad(EventArgs e) { }
  public void SetParent(Container oldParent, Container newParent) { }
  public void MapPlatformCommand(string systemCommand, Command command) { }
  /// <summary>
  /// Screen and control coordinates are the same here, whereas a native control offsets them by its
  /// position on screen.
  /// </summary>
  public PointF PointFromScreen(PointF point) => point;
  public PointF PointToScreen(PointF point) => point;
  public void DoDragDrop(DataObject data, DragEffects allowedEffects, Image image, PointF cursorOffset) { }
  public Window GetNativeParentWindow() => null;
  /// <summary>
  /// This returns the size set on the control, with unset sides taken as zero, instead of measuring
  /// the content as a native control does.
  /// </summary>
  public SizeF GetPreferredSize(SizeF availableSize) => new(Math.Max(0, Width), Math.Max(0, Height));
  public void UpdateLayout() { }
  /// <summary>
  /// This reports success without capturing the mouse, so IsMouseCaptured still reads false
  /// afterwards, unlike on a native platform.
  /// </summary>
  public bool CaptureMouse() => true;
  public void ReleaseMouseCapture() { }
  public void AddGesture(Gesture item) { }
  public void ClearGestures() { }
  public void RemoveGesture(Gesture item) { }
}

class HContainer<TW> : HControl<TW>, Container.IHandler where TW : Container
{
  public Size ClientSize { get => Size; set => Size = value; }
  public bool RecurseToChildren => true;
}

class HPanel<TW> : HContainer<TW>, Panel.IHandler where TW : Panel
{
  public Control Content { get; set; }
}

class HDrawable : HPanel<Drawable>, Drawable.IHandler
{
  public bool SupportsCreateGraphics => false;
  public bool CanFocus { get; set; }
  public void Create() { }
  public void Create(bool largeCanvas) { }
  public void Update(Rectangle region) { }
  public Graphics CreateGraphics() => null;
  public void CancelTextComposition() { }
  public void CommitTextComposition() { }
}

class HScrollable : HPanel<Scrollable>, Scrollable.IHandler
{
  Point _at;
  public Point ScrollPosition
  {
    get => _at;
    set { if (_at == value) return; _at = value; ((Scrollable.ICallback)Callback).OnScroll(Widget, new ScrollEventArgs(value)); }
  }
  public Size ScrollSize { get; set; }
  public BorderType Border { get; set; }
  public Rectangle VisibleRect => new(_at, Size);
  public bool ExpandContentWidth { get; set; }
  public bool ExpandContentHeight { get; set; }
  public float MinimumZoom { get; set; } = 1;
  public float MaximumZoom { get; set; } = 1;
  public float Zoom { get; set; } = 1;
  public void UpdateScrollSizes() { }
}

class HExpander : HPanel<Expander>, Expander.IHandler
{
  bool _expanded;
  public bool Expanded
  {
    get => _expanded;
    set { if (_expanded == value) return; _expanded = value; ((Expander.ICallback)Callback).OnExpandedChanged(Widget, EventArgs.Empty); }
  }
  public Control Header { get; set; }
}

class HSplitter : HContainer<Splitter>, Splitter.IHandler
{
  int _position;
  double _relative = 0.5;
  int Span => Orientation == Orientation.Horizontal ? Width : Height;
  public Orientation Orientation { get; set; }
  public SplitterFixedPanel FixedPanel { get; set; }
  public int Position
  {
    get => _position;
    set
    {
      if (Span > 0) _relative = (double)value / Span;
      if (_position == value) return;
      _position = value;
      ((Splitter.ICallback)Callback).OnPositionChanged(Widget, EventArgs.Empty);
    }
  }
  public double RelativePosition
  {
    get => _relative;
    set { _relative = value; if (Span > 0) Position = (int)Math.Round(value * Span); }
  }
  public int SplitterWidth { get; set; } = 4;
  public Control Panel1 { get; set; }
  public Control Panel2 { get; set; }
  public int Panel1MinimumSize { get; set; }
  public int Panel2MinimumSize { get; set; }
}

class HTableLayout : HContainer<TableLayout>, TableLayout.IHandler
{
  readonly HashSet<int> _scaledColumns = new(), _scaledRows = new();
  public Size Spacing { get; set; }
  public void CreateControl(int columns, int rows) { }
  public bool GetColumnScale(int column) => _scaledColumns.Contains(column);
  public void SetColumnScale(int column, bool scale) { if (scale) _scaledColumns.Add(column); else _scaledColumns.Remove(column); }
  public bool GetRowScale(int row) => _scaledRows.Contains(row);
  public void SetRowScale(int row, bool scale) { if (scale) _scaledRows.Add(row); else _scaledRows.Remove(row); }
  public void Update() { }
  /// <summary>
  /// Adding, moving or removing a child does nothing here, so no child gets a position or size from
  /// the layout the way it would in a native table layout.
  /// </summary>
  public void Add(Control control, int x, int y) { }
  public void Move(Control control, int x, int y) { }
  public void Remove(Control control) { }
}

class HPixelLayout : HContainer<PixelLayout>, PixelLayout.IHandler
{
  public void Update() { }
  public void Add(Control control, int x, int y) { }
  public void Move(Control control, int x, int y) { }
  public void Remove(Control control) { }
}

class HText<TW> : HControl<TW>, TextControl.IHandler, IMnemonicControl where TW : TextControl
{
  string _text = "";
  public string Text
  {
    get => _text;
    set { value ??= ""; if (_text == value) return; _text = value; ((TextControl.ICallback)Callback).OnTextChanged(Widget, EventArgs.Empty); }
  }
  public bool UseMnemonic { get; set; }
  public bool AlwaysShowMnemonic { get; set; }
}

class HLabel : HText<Label>, Label.IHandler
{
  public VerticalAlignment VerticalAlignment { get; set; }
  public WrapMode Wrap { get; set; } = WrapMode.Word;
  public TextTrimming Trimming { get; set; }
}

class HButton : HText<Button>, Button.IHandler
{
  public Image Image { get; set; }
  public ButtonImagePosition ImagePosition { get; set; }
  public bool ImageNextToText { get; set; }
}

class HCheckBox : HText<CheckBox>, CheckBox.IHandler
{
  bool? _checked = false;
  public bool? Checked
  {
    get => _checked;
    set { if (_checked == value) return; _checked = value; ((CheckBox.ICallback)Callback).OnCheckedChanged(Widget, EventArgs.Empty); }
  }
  public bool ThreeState { get; set; }
}

class HTextBox : HText<TextBox>, TextBox.IHandler
{
  public bool ReadOnly { get; set; }
  public int MaxLength { get; set; }
  public string PlaceholderText { get; set; }
  public int CaretIndex { get; set; }
  public Range<int> Selection { get; set; }
  public bool ShowBorder { get; set; } = true;
  public AutoSelectMode AutoSelectMode { get; set; }
  public bool AlwaysShowSelection { get; set; }
  public void SelectAll() => Selection = new Range<int>(0, Text.Length - 1);
  /// <summary>
  /// This always gives 0 instead of the index of the character under the point, as a native text
  /// box would.
  /// </summary>
  public int GetCharacterIndex(PointF location) => 0;
}

// DropDown and ListBox: the selection follows the items; clearing or removing drops it.
class HList<TW> : HControl<TW>, ListControl.IHandler where TW : ListControl
{
  IEnumerable<object> _store;
  int _index = -1;
  public IEnumerable<object> DataStore
  {
    get => _store;
    set
    {
      if (_store is INotifyCollectionChanged old) old.CollectionChanged -= OnItemsChanged;
      _store = value;
      if (_store is INotifyCollectionChanged now) now.CollectionChanged += OnItemsChanged;
      SelectedIndex = -1;
    }
  }
  void OnItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
  {
    if (e.Action != NotifyCollectionChangedAction.Add) SelectedIndex = -1;
  }
  public int SelectedIndex
  {
    get => _index;
    set
    {
      if (value < -1 || value >= (_store?.Count() ?? 0)) value = -1;
      if (_index == value) return;
      _index = value;
      ((ListControl.ICallback)Callback).OnSelectedIndexChanged(Widget, EventArgs.Empty);
    }
  }
  public IIndirectBinding<string> ItemTextBinding { get; set; }
  public IIndirectBinding<string> ItemKeyBinding { get; set; }
}

class HDropDown : HList<DropDown>, DropDown.IHandler
{
  public bool ShowBorder { get; set; } = true;
}

class HListBox : HList<ListBox>, ListBox.IHandler
{
  public BorderType Border { get; set; }
  public IIndirectBinding<Image> ItemImageBinding { get; set; }
}

// The tree keeps one selected item; a new store drops it.
class HTreeGridView : HControl<TreeGridView>, TreeGridView.IHandler
{
  ITreeGridStore<ITreeGridItem> _store;
  ITreeGridItem _selected;
  public ITreeGridStore<ITreeGridItem> DataStore { get => _store; set { _store = value; SelectedItem = null; } }
  public ITreeGridItem SelectedItem
  {
    get => _selected;
    set
    {
      if (_selected == value) return;
      _selected = value;
      ((Grid.ICallback)Callback).OnSelectionChanged(Widget, EventArgs.Empty);
      ((TreeGridView.ICallback)Callback).OnSelectedItemChanged(Widget, EventArgs.Empty);
    }
  }
  public IEnumerable<object> SelectedItems => _selected == null ? Enumerable.Empty<object>() : new object[] { _selected };
  public void ReloadData() { }
  public void ReloadItem(ITreeGridItem item, bool reloadChildren) { }
  public TreeGridCell GetCellAt(PointF location) => null;
  public TreeGridViewDragInfo GetDragInfo(DragEventArgs args) => null;
  public bool ShowHeader { get; set; } = true;
  public int RowHeight { get; set; } = 18;
  public bool AllowColumnReordering { get; set; }
  public bool AllowMultipleSelection { get; set; }
  public IEnumerable<int> SelectedRows { get; set; } = Enumerable.Empty<int>();
  public GridLines GridLines { get; set; }
  public BorderType Border { get; set; }
  public bool IsEditing => false;
  public bool AllowEmptySelection { get; set; } = true;
  /// <summary>
  /// Selecting or unselecting rows by index does nothing here, and SelectedRows is not tied to the
  /// selection. Only SelectedItem and UnselectAll change what is selected, whereas a native grid
  /// selects the row.
  /// </summary>
  public void SelectRow(int row) { }
  public void UnselectRow(int row) { }
  public void SelectAll() { }
  public void UnselectAll() => SelectedItem = null;
  public void BeginEdit(int row, int column) { }
  public bool CommitEdit() => true;
  public bool CancelEdit() => true;
  public void ScrollToRow(int row) { }
}

class HGridColumn : WidgetHandler<GridColumn>, GridColumn.IHandler
{
  public string HeaderText { get; set; }
  public bool Resizable { get; set; } = true;
  public bool Sortable { get; set; }
  public bool AutoSize { get; set; } = true;
  public int Width { get; set; } = -1;
  public Cell DataCell { get; set; }
  public bool Editable { get; set; }
  public bool Visible { get; set; } = true;
  public bool Expand { get; set; }
  public TextAlignment HeaderTextAlignment { get; set; }
  public int MinWidth { get; set; }
  public int MaxWidth { get; set; } = int.MaxValue;
  public int DisplayIndex { get; set; }
  public string HeaderToolTip { get; set; }
  public IIndirectBinding<string> CellToolTipBinding { get; set; }
}

class HTextBoxCell : WidgetHandler<TextBoxCell>, TextBoxCell.IHandler
{
  public TextAlignment TextAlignment { get; set; }
  public VerticalAlignment VerticalAlignment { get; set; }
  public AutoSelectMode AutoSelectMode { get; set; }
}

class HNumericStepper : HControl<NumericStepper>, NumericStepper.IHandler
{
  double _value;
  public double Value
  {
    get => _value;
    set
    {
      value = Math.Round(Math.Clamp(value, MinValue, MaxValue), Math.Clamp(Math.Max(DecimalPlaces, MaximumDecimalPlaces), 0, 15));
      if (_value == value) return;
      _value = value;
      ((NumericStepper.ICallback)Callback).OnValueChanged(Widget, EventArgs.Empty);
    }
  }
  public bool ReadOnly { get; set; }
  public double MinValue { get; set; } = double.MinValue;
  public double MaxValue { get; set; } = double.MaxValue;
  public int DecimalPlaces { get; set; }
  public double Increment { get; set; } = 1;
  public int MaximumDecimalPlaces { get; set; }
  public string FormatString { get; set; }
  public System.Globalization.CultureInfo CultureInfo { get; set; }
  public bool Wrap { get; set; }
}

class HColorPicker : HControl<ColorPicker>, ColorPicker.IHandler
{
  Color _color;
  public Color Color
  {
    get => _color;
    set { if (_color == value) return; _color = value; ((ColorPicker.ICallback)Callback).OnColorChanged(Widget, EventArgs.Empty); }
  }
  public bool AllowAlpha { get; set; }
  public bool SupportsAllowAlpha => true;
}

class HImageView : HControl<ImageView>, ImageView.IHandler
{
  public Image Image { get; set; }
}
