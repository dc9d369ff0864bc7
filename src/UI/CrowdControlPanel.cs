/*
 * The Crowd Control panel: its fields, the constructor that lays out the library, region,
 * arrangement and action sections, and the logic behind the pattern and fit choices. The
 * constructor wires each control's change to RequestRegen or a handler of its own, then loads the
 * library and the remembered preferences before watching for further changes. The pattern and fit
 * drop-downs are rebuilt from ArrangementChoice for the current kind of region, with value lists
 * kept alongside so the text can switch between short and full labels. OnLoad subscribes to the
 * document and adopts any crowd the viewport handles hold; OnUnLoad releases them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Geometry;
using CrowdControl.Arrangement;
using CrowdControl.Library;
using CrowdControl.Population;

namespace CrowdControl.UI
{
  [System.Runtime.InteropServices.Guid("ace2739d-3dae-4a49-8e88-7844141a7097")]
  public partial class CrowdControlPanel : Panel
  {
    /// <summary>
    /// The Guid attribute on this class, read through reflection.
    /// </summary>
    public static Guid PanelId => typeof(CrowdControlPanel).GUID;

    readonly TreeGridView _tree;
    readonly ThumbnailView _preview;
    readonly Splitter _librarySplit;

    /// <summary>
    /// Smallest pane width in the library splitter, and the bound CentreLibrarySplitIfCollapsed
    /// checks against.
    /// </summary>
    const int LibraryPaneMinimum = 70;
    readonly Label _folderLabel;
    readonly Button _addBtn, _refreshBtn, _folderBtn;
    readonly Button _setRegionBtn, _extractRegionBtn, _unlinkRegionBtn, _populateBtn, _reseedBtn, _updateBtn, _matchBtn, _setGuideBtn, _extractGuideBtn;
    readonly CheckBox _autoDetect;
    readonly Label _regionLabel;
    readonly Label _status;
    readonly DropDown _pattern, _fit;
    readonly Label _fitLabel;
    readonly NumberBox _spacingX, _spacingY, _scale, _offset, _depth, _order;
    readonly Label _depthLabel;
    readonly Control _spacingYGroup, _depthGroup;
    readonly Label _spacingXLabel, _spacingYLabel;
    readonly Control _offsetRow, _depthRow, _guideRow, _seedRow, _orderRow;
    readonly Expander _valuesSection;
    readonly CheckBox _showControls;
    /// <summary>
    /// Unset until the handles are first placed, or until an adopted crowd brings its stored
    /// anchor.
    /// </summary>
    Point3d _controlAnchor = Point3d.Unset;
    readonly Label _guideStatus, _seedStatus;
    readonly Button _setSeedBtn;
    /// <summary>
    /// Picked points, curves and edges, used by the summary, the watcher, DependsOn and the saved
    /// settings.
    /// </summary>
    readonly List<AttractorRef> _attractorRefs = new List<AttractorRef>();
    readonly Label _attractorStatus;
    readonly Label _attractorXLabel = new Label { Text = "X", Width = AxisLabelWidth, TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center, TextColor = SystemColors.DisabledText };
    readonly Label _attractorYLabel = new Label { Text = "Y", Width = AxisLabelWidth, TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center, TextColor = SystemColors.DisabledText };
    readonly Label _attractorZLabel = new Label { Text = "Z", Width = AxisLabelWidth, TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center, TextColor = SystemColors.DisabledText };
    readonly Button _setAttractorBtn, _clearAttractorBtn;
    readonly NumberBox _attractorScaleX, _attractorScaleY, _attractorScaleZ, _attractorReach;
    readonly LockToggle _attractorLock;
    readonly Control _attractorRow, _attractorValueRow, _attractorReachRow;
    /// <summary>
    /// Used for an attractor scale stored as unset, and on reset.
    /// </summary>
    const double DefaultAttractorScale = 0.5;

    // How the attractors looked at the last placement, to spot an edit to any of them.
    string _attractorSig;
    /// <summary>
    /// Its entries follow RotationModes, in the same order.
    /// </summary>
    readonly DropDown _rotationMode;
    readonly NumberBox _rotationAngle;
    readonly Label _rotationAngleLabel;
    readonly Control _rotationAngleGroup;
    readonly CheckBox _keepInside, _fillGaps, _sizeToFit, _deform;
    readonly NumberBox _wrapTolerance;
    StackLayout _deformRow; // the tolerance, beside the deform check and shown with it
    readonly LockToggle _spacingLock;
    /// <summary>
    /// The spacings when the lock last took its reference; MatchSpacing keeps their ratio, or their
    /// difference when the reference is zero.
    /// </summary>
    double _lockedX;
    double _lockedY;

    readonly List<LibraryItem> _libraryItems = new List<LibraryItem>();
    /// <summary>
    /// Folder paths kept expanded across reloads, compared ignoring case.
    /// </summary>
    readonly HashSet<string> _expandedFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Row placed between pattern groups; its entry in _patternValues is -1.
    /// </summary>
    const string GroupSep = "────────────────────";
    const int RowLabelWidth = 56;   // left caption column — sized for "Rotation"
    const int PatternWidth = 92;    // pattern picker
    const int FitWidth = 92;
    const int LabelFieldGap = 3;    // caption to its field, and field to the next caption
    const int AxisLabelWidth = 22;
    const int RowGap = 5;
    const int SectionAir = 3;       // breathing room inside a group, beside its divider
    const int ActionButtonWidth = 104;   // the two primary buttons, sized to share a row
    const int ActionButtonHeight = 30;
    const int MinorButtonHeight = 21;

    // The lists show abbreviations while closed and full names while open; each value is kept
    // beside its row so a row can be retexted without losing what it stands for.
    readonly List<ArrangementPattern> _patternValues = new List<ArrangementPattern>();
    readonly List<ArrangementFit> _fitValues = new List<ArrangementFit>();
    /// <summary>
    /// While set, SelectedIndexChanged does nothing, so rebuilding or retexting a list requests no
    /// rebuild.
    /// </summary>
    bool _suppressPattern, _suppressFit;
    /// <summary>
    /// The last real selection, returned to when the separator row is chosen.
    /// </summary>
    int _lastPatternIndex, _lastFitIndex;
    ArrangementPattern _currentPattern;
    ArrangementFit _currentFit;
    /// <summary>
    /// Null until the lists are first built; RefreshArrangementChoices rebuilds them only when the
    /// 2-D or 3-D state changes.
    /// </summary>
    bool? _choicesBuiltForThreeD;
    Guid _regionId = Guid.Empty;
    string _regionHow = "";
    bool _wholeBase;                  // the region is a whole base surface, not a curve
    BaseSurface _base;                // its queryable surface, when it has one
    Vector3d _rowDirection = Vector3d.Unset;
    Curve _guideCurve;                // the curve behind _rowDirection, kept so it can be put back
    Guid _guideId = Guid.Empty;       // the document curve it was picked from, if it still exists
    string _guideSig;                 // its last-seen fingerprint, to spot an edit
    string _layoutSig;                // the base's material-and-texture fingerprint, once seen
    bool _mappingTouched;             // a texture-mapping change was seen; verify next idle
    int _seed = 1;
    Point3d _regionSeed = Point3d.Unset; // where to look for the region, when there is more than one

    // Anything that changes the curve being filled with members is noticed,
    // rather than only what happened from the panel.
    const int PollIntervalMs = 150;
    bool _subscribed;
    /// <summary>
    /// Set while the panel itself changes the document or runs a pick; most event handlers return
    /// at once while it is set.
    /// </summary>
    bool _applying;
    /// <summary>
    /// Set by a selection change since the last poll; OnIdle clears it.
    /// </summary>
    bool _dirty;
    /// <summary>
    /// Time of the last selection poll, compared with PollIntervalMs.
    /// </summary>
    int _lastPollTick;

    // Live editing. Moving a slider fires a change for every step of the drag,
    // so rebuilding on each one would be slow and would flood the undo history.
    const int RegenDelayMs = 250;
    /// <summary>
    /// A rebuild is owed; _regenTick holds the time of the latest request, counted from for
    /// RegenDelayMs.
    /// </summary>
    bool _regenPending;
    int _regenTick;
    /// <summary>
    /// An undelete of a member of the edited crowd was seen; OnIdle reloads its settings.
    /// </summary>
    bool _undoRestored;
    /// <summary>
    /// Something the crowd depends on was replaced; the next transform or idle pass rebuilds.
    /// </summary>
    bool _editedDependency;

    Guid _crowdId = Guid.Empty;       // the crowd being edited, if any
    Curve _crowdRegion;               // its saved region curve
    /// <summary>
    /// Code is setting values: rebuild requests, preference saves and the deform confirmation stand
    /// down.
    /// </summary>
    bool _loading;
    /// <summary>
    /// Last fingerprint of the region object; null means the next reading is taken as a baseline.
    /// </summary>
    string _regionSig;
    /// <summary>
    /// Only a change of this state updates the label and buttons.
    /// </summary>
    bool _regionWasMissing;
    bool _guideWasMissing;
    /// <summary>
    /// The crowd no longer follows its region and dependencies; automatic rebuilds stop, while
    /// Populate and Update still act.
    /// </summary>
    bool _regionUnlinked;
    /// <summary>
    /// Sorted face positions when only some faces of the base are the region; empty for a whole
    /// object or a curve.
    /// </summary>
    readonly List<int> _regionFaces = new List<int>();

    /// <summary>
    /// Block definition names for library objects start with this, followed by the library key.
    /// </summary>
    const string DefPrefix = "CrowdControl_";
    /// <summary>
    /// Block definitions edited and not yet asked about; case is ignored, so one block is queued
    /// once.
    /// </summary>
    readonly HashSet<string> _editedDefinitions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    bool _askingAboutEdit;            // rebuilding is an edit too

    // How many times the preview has been asked again for the document's units.
    int _unitRetries;

    const int MinimumLabelWidth = 80;
    const int FieldHeight = 22;

    bool _liveGesture;                // a handle gesture is in progress
    uint _liveUndo;                   // the one undo record the gesture writes into
    int _liveStarted;                 // when it began, to bound an abandoned one
    int _adopting;                    // remembering a crowd's settings is not a new choice
    /// <summary>
    /// A note from Match waiting for the next placement's status.
    /// </summary>
    string _matchNote;

    /// <summary>
    /// The order here is the rotation drop-down's order, and stored RotationIndex values index into
    /// it.
    /// </summary>
    static readonly RotationMode[] RotationModes = { RotationMode.Fixed, RotationMode.Random };

    /// <summary>
    /// The handles belong to CrowdHandles.Shared rather than to this panel; the panel drives them
    /// and releases them on unload.
    /// </summary>
    static ViewportControls _controls => CrowdHandles.Shared.Controls;

    /// <summary>
    /// True when only some faces of the base make up the region.
    /// </summary>
    bool ByFaces => _regionFaces.Count > 0;

    /// <summary>
    /// Read afresh on each use, so every call sees whichever document is active at that moment.
    /// </summary>
    static RhinoDoc Doc => RhinoDoc.ActiveDoc;
    static LibraryManager Lib => CrowdControlPlugin.Instance?.Library;
    /// <summary>
    /// Falls back to a ControlSettings of the panel's own when the plugin instance is unavailable.
    /// </summary>
    static ControlSettings HandleSettings => CrowdControlPlugin.Instance?.ControlSettings ?? FallbackSettings;
    static readonly ControlSettings FallbackSettings = new ControlSettings();

    // A box for one handle, ranged and stepped the way that motion is measured, its step
    // routed through the settings so a change made on the object is remembered here too.
    static NumberBox HandleBox(ControlHandle handle)
    {
      var range = ControlSettings.Range(handle);
      var box = new NumberBox
      {
        MinValue = range.Low,
        MaxValue = range.High,
        Increment = HandleSettings.Step(handle),
        DecimalPlaces = range.Decimals,
        Width = 70,
      };
      // Changing the step writes it into the settings for that handle.
      box.IncrementChanged += (s, e) => HandleSettings.SetStep(handle, box.Increment);
      return box;
    }

    public CrowdControlPanel()
    {
      _fitLabel = new Label { Text = "Fit", VerticalAlignment = VerticalAlignment.Center };
      _depthLabel = new Label { Text = "Depth" };

      _tree = new TreeGridView { ShowHeader = false };
      _tree.Columns.Add(new GridColumn
      {
        DataCell = new TextBoxCell(0),
        AutoSize = true,
        Editable = false,
      });
      _tree.ToolTip = "Objects available to place. Select one to populate with. Right-click for folder and object actions.";
      _tree.SelectionChanged += (s, e) => OnTreeSelectionChanged();
      // Once the tree has loaded, its data is reloaded and the selected path restored, or the
      // first object chosen.
      _tree.LoadComplete += (s, e) =>
      {
        var keep = SelectedItem?.FilePath;
        _tree.ReloadData();
        if (!SelectPath(keep)) SelectFirstItem();
        RefreshThumbnails();
      };

      _preview = new ThumbnailView
      {
        ToolTip = "Preview of the selected object.",
      };

      var newFolderItem = new ButtonMenuItem { Text = "New sub-folder…" };
      newFolderItem.Click += (s, e) => OnNewFolder();
      var renameItem = new ButtonMenuItem { Text = "Rename…" };
      renameItem.Click += (s, e) => OnRenameSelected();
      var deleteItem = new ButtonMenuItem { Text = "Delete" };
      deleteItem.Click += (s, e) => OnDeleteSelected();
      var moveItem = new ButtonMenuItem { Text = "Move to folder…" };
      moveItem.Click += (s, e) => OnMoveToFolder();
      _tree.ContextMenu = new ContextMenu(newFolderItem, new SeparatorMenuItem(), renameItem, moveItem, deleteItem);

      _folderLabel = new Label
      {
        Text = "",
        ToolTip = "Current library folder.",
        Wrap = WrapMode.None,
      };

      _addBtn = new Button { Text = "Add selection…" };
      _addBtn.ToolTip = "Save the current Rhino selection as a new library object.";
      _addBtn.Click += (s, e) => OnAddSelection();

      _refreshBtn = new Button { Text = "Refresh" };
      _refreshBtn.ToolTip = "Reload the library from disk.";
      _refreshBtn.Click += (s, e) => ReloadLibrary();

      _folderBtn = new Button { Text = "Folder…" };
      _folderBtn.ToolTip = "Choose which folder the library reads from.";
      _folderBtn.Click += (s, e) => OnChooseFolder();

      _autoDetect = new CheckBox
      {
        Text = "Auto-detect",
        Checked = true,
        ToolTip = "Arm the region automatically when a single closed curve is selected. A non-planar curve becomes a 3-D region, draped over the object it sits on.",
      };
      // Turning it on tries the current selection at once; turning it off only refreshes the
      // label.
      _autoDetect.CheckedChanged += (s, e) =>
      {
        if (_autoDetect.Checked == true) TryAutoArmRegion();
        else UpdateRegionLabel();
      };

      _setRegionBtn = new Button { Text = "Set", Width = 50 };
      _setRegionBtn.ToolTip = "Pick the region curve manually.";
      _setRegionBtn.Click += (s, e) => OnPickRegion();

      _extractRegionBtn = new Button { Text = "Extract", Width = 70, Enabled = false };
      _extractRegionBtn.ToolTip = "Put this crowd's saved region curve back into the document (available when the original is missing).";
      _extractRegionBtn.Click += (s, e) => OnExtractRegion();

      _unlinkRegionBtn = new Button { Text = "Unlink", Width = 70, Enabled = false };
      _unlinkRegionBtn.ToolTip = UnlinkTip;
      _unlinkRegionBtn.Click += (s, e) => OnUnlinkRegion();

      _regionLabel = new Label { Text = "No region — select a closed curve, planar or on a surface." };

      _pattern = new DropDown { Width = PatternWidth };
      _pattern.ToolTip = "The shape of the layout. Grid, Brick and Hex are lattices and differ only in how one row is offset from the next; Random spreads members evenly in no order. Changing this updates an existing population.";
      // A change made while suppressed is ignored. Opening shows full labels, and closing puts the
      // selected entry back to its short form.
      _pattern.SelectedIndexChanged += (s, e) => { if (!_suppressPattern) OnPatternChanged(); };
      _pattern.DropDownOpening += (s, e) => Retext(_pattern, true);
      _pattern.DropDownClosed += (s, e) => Retext(_pattern, false);

      _fit = new DropDown { Width = FitWidth };
      _fit.ToolTip = "How the lattice meets the region. Flat lays it out in one plane and drops it on, which is exact on anything that unrolls flat. Wrapped follows the base surface, measuring spacing across it — what a doubly curved region needs. UV lays it out in the object's own texture mapping — an unwrap, or a planar, box or spherical mapping — and carries it back onto the surface, the way a texture is applied.";
      // Same pattern as the pattern list, with its own suppress flag.
      _fit.SelectedIndexChanged += (s, e) => { if (!_suppressFit) OnFitChanged(); };
      _fit.DropDownOpening += (s, e) => Retext(_fit, true);
      _fit.DropDownClosed += (s, e) => Retext(_fit, false);

      _matchBtn = new Button { Text = "Match…", Width = 62, Height = MinorButtonHeight, Font = SystemFonts.Default(SystemFonts.Default().Size - 1) };
      _matchBtn.ToolTip = "Copy the arrangement settings from another crowd — pick one of its members.";
      _matchBtn.Click += (s, e) => OnMatchSettings();

      _setGuideBtn = new Button { Text = "Set…", Width = 60 };
      _setGuideBtn.ToolTip = "Pick a curve — or one or more edges of a surface, polysurface, SubD or mesh — for the rows to follow. A straight pick sets their direction; a curved one shapes them, so a wave in the guide waves every row. Select several edges (or an edge loop) and they are joined into one guide. Choose Automatic in the prompt to let Crowd Control decide again. A UV fit has no guide — its rows follow the object's texture mapping, so turn them by turning the mapping.";
      _setGuideBtn.Click += (s, e) => OnSetGuideCurve();

      _guideStatus = new Label { Text = "Automatic", VerticalAlignment = VerticalAlignment.Center };
      _extractGuideBtn = new Button { Text = "Extract", Width = 70, Enabled = false };
      _extractGuideBtn.ToolTip = "Put the guide curve saved with this crowd back into the document, for when the original has been deleted. The rows keep following the saved copy either way; this gets a real curve back so it can be reshaped.";
      _extractGuideBtn.Click += (s, e) => OnExtractGuide();

      _setSeedBtn = new Button { Text = "Pick…", Width = 60 };
      _setSeedBtn.ToolTip = "Click the side of the region to fill. A closed base — a sphere, a torus, a closed polysurface — is cut into two closed regions by the boundary, and neither is more 'inside' than the other, so pick the one you want. Choose Automatic in the prompt to go back to letting Crowd Control decide.";
      _setSeedBtn.Click += (s, e) => OnSetRegionSeed();

      _seedStatus = new Label { Text = "Automatic", VerticalAlignment = VerticalAlignment.Center };
      _attractorStatus = new Label { Text = "None", VerticalAlignment = VerticalAlignment.Center };
      _setAttractorBtn = new Button { Text = "Set…", Width = 60 };
      _setAttractorBtn.ToolTip = "Pick points, curves or edges for the members to size themselves against (double-click an edge for its whole loop). A member standing on one takes the full Grow value; one further away than Reach is left at the crowd's own size, and in between it eases smoothly from one to the other. Pick several and each member averages what they ask of it, so adding one never pushes a member past what a single attractor of that strength would do.";
      _setAttractorBtn.Click += (s, e) => OnSetAttractors();
      _clearAttractorBtn = new Button { Text = "Clear", Width = 60, Enabled = false };
      _clearAttractorBtn.ToolTip = "Forget the attractors and put every member back to the crowd's own size.";
      _clearAttractorBtn.Click += (s, e) => OnClearAttractors();
      // The three scale fields share one constructor that also wraps their tooltips.
      _attractorScaleX = AttractorScaleField("What a member standing on an attractor is scaled by along its own X: 0.5 for half, 2 for double. One leaves this axis alone, and so does zero — a scale of nothing is read as \"not set\" rather than as flattening the member away.");
      _attractorScaleY = AttractorScaleField("The same along the member's own Y.");
      _attractorScaleZ = AttractorScaleField("The same along the member's own Z — its height, which on a curved base is a different world direction for every member.");
      _attractorLock = new LockToggle { Checked = true, ToolTip = "Hold the footprint and the height together, so an attractor scales members without changing their proportions. Open it to scale the two by different amounts — members then squash or stretch as they near an attractor. Either way they stay block instances: Rhino's instance transform is a general one, so an unevenly scaled member costs no more than an even one." };
      // Closing the lock copies X into Y and Z, then rebuilds; opening it only rebuilds.
      _attractorLock.CheckedChanged += (s, e) =>
      {
        if (_attractorLock.Checked) SpreadAttractorScale(_attractorScaleX);
        RequestRegen();
      };
      _attractorReach = new NumberBox
      {
        MinValue = 0, MaxValue = 1e6, Increment = 1, DecimalPlaces = 3, Width = 70,
        Value = 0,
        ToolTip = "How far an attractor's influence carries, in model units. Zero means work it out from the region — a quarter of its diagonal — which is the only default that means the same thing in a model of any size.",
      };
      // Zero stands for the reach worked out from the region, as its tooltip says.
      _attractorReach.ValueCommitted += (s, e) => RequestRegen();

      _spacingX = HandleBox(ControlHandle.SpacingX);
      _spacingX.ToolTip = "Gap between members across the region (model units). Negative overlaps them.";
      // Committing X pulls Y along while the lock is closed, then rebuilds; committing Y does the
      // same for X.
      _spacingX.ValueCommitted += (s, e) => { MatchSpacing(_spacingX, _spacingY, _lockedX, _lockedY); RequestRegen(); };

      _spacingY = HandleBox(ControlHandle.SpacingY);
      _spacingY.ToolTip = "Gap between rows (model units). Negative overlaps them.";
      _spacingY.ValueCommitted += (s, e) => { MatchSpacing(_spacingY, _spacingX, _lockedY, _lockedX); RequestRegen(); };

      _spacingLock = new LockToggle { Checked = true, ToolTip = "Hold the two spacings in proportion. Whatever they are when you close the lock is the relationship kept: at 1 and 2, raising X to 2 takes Y to 4. Closing it does not change either value — it is the ratio that is locked, not the numbers. Where one of them is zero the difference is kept instead, since nothing can be in proportion to nothing." };
      // Any change of the lock records the current spacings as the reference to keep.
      _spacingLock.CheckedChanged += (s, e) => RememberSpacingRatio();

      _scale = HandleBox(ControlHandle.Scale);
      // 1 is the modelled size; set here before preferences are applied.
      _scale.Value = 1;
      _scale.ToolTip = "Uniform scale applied to every member. 1 = the object's modelled size.";
      _scale.ValueCommitted += (s, e) => RequestRegen();

      _offset = HandleBox(ControlHandle.Offset);
      _offset.ToolTip = "Stagger every other row along its own direction by this much (model units). Adds to the pattern's own stagger, so 0 leaves Grid aligned and Brick and Hex on their half step. Negative shifts the other way.";
      _offset.ValueCommitted += (s, e) => RequestRegen();

      _order = new NumberBox { MinValue = 0.0, MaxValue = 1.0, Increment = 0.1, DecimalPlaces = 2, Width = 70, Value = 1.0, ToolTip = "How strictly the lattice is obeyed. 1 puts every member exactly on it; lower lets each sit anywhere within its own cell, so the rows loosen and then dissolve. Density stays even the whole way down — a member never leaves its own cell — so this is the dial between readable rows and an even scatter." };
      _order.ValueCommitted += (s, e) => RequestRegen();

      _fillGaps = new CheckBox { Text = "Fill gaps" };
      _fillGaps.CheckedChanged += (s, e) => RequestRegen();

      _sizeToFit = new CheckBox
      {
        Text = "Size to fit",
        ToolTip = "Let each member be as big as the room it actually has, instead of every one being exactly the scale asked for. No unwrap of a curved surface keeps distances true, so the spacing a UV fill delivers varies a little wherever the unwrap stretches — which leaves small gaps that moving members cannot close, because what those spots are short of is covered surface rather than a member in the right place. Sizing each member to its nearest neighbour closes them: it is the largest size every member can take without any pair overlapping. Leave it off when the copies have to stay identical.",
      };
      _sizeToFit.CheckedChanged += (s, e) => RequestRegen();

      _deform = new CheckBox
      {
        Text = "Deform to surface",
        ToolTip = "Wrap each member onto the surface instead of standing it rigidly on it — the same thing FlowAlongSrf and Squish do. Members stop being block instances and become unique deformed geometry, one body each, so the crowd costs more to hold and has to be wrapped again after every change. It stays a crowd and stays editable; the price is time, and you are told how much before it starts.",
      };
      // Turning deform on asks for confirmation first, in DeformToggled.
      _deform.CheckedChanged += (s, e) => DeformToggled();

      // Starts at the active document's tolerance, or 0.001 without one.
      _wrapTolerance = new NumberBox
      {
        MinValue = 1e-6, MaxValue = 1e4, Increment = 0.001, DecimalPlaces = 4, Width = 70,
        Value = DocumentTolerance(),
        ToolTip = "How far a wrapped member may sit from the surface it is wrapped onto, in model units. The document's own tolerance is the default and is usually right: the wrap projects onto the true surface, and a smooth map costs about the same however finely it is followed, so there is little to buy by loosening it. Loosen it anyway if a member shows a slight break — that trades closeness for smoothness — and tighten it where the wrap has to be exact.",
      };
      _wrapTolerance.ValueCommitted += (s, e) => RequestRegen();

      // Hidden until UpdateArrangementControls finds a base.
      _deformRow = new StackLayout
      {
        Orientation = Orientation.Horizontal, Spacing = 6,
        VerticalContentAlignment = VerticalAlignment.Center,
        Items =
        {
          new StackLayoutItem(_deform),
          Faint("tolerance"),
          Spun(_wrapTolerance),
          new StackLayoutItem((Control)null, true),
        },
        Visible = false,
      };

      _depth = HandleBox(ControlHandle.Depth);
      _depth.ToolTip = "Sink members into the base by this much (model units). Negative lifts them clear. 3-D regions only.";
      _depth.ValueCommitted += (s, e) => RequestRegen();

      _spacingXLabel = new Label { Text = "X", Width = AxisLabelWidth, TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center, TextColor = SystemColors.DisabledText };
      _spacingYLabel = new Label { Text = "Y", Width = AxisLabelWidth, TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center, TextColor = SystemColors.DisabledText };
      // Kept as one control, so Random can hide the Y field together with its spinner.
      _spacingYGroup = Spun(_spacingY);
      _depthGroup = Spun(_depth);

      _showControls = new CheckBox { Text = "Viewport handles", Checked = true };
      _showControls.ToolTip = "Show the draggable handles on the crowd being edited. Clear it to leave the viewport clean — for a screenshot, say. The panel fields keep working either way.";
      _showControls.CheckedChanged += (s, e) =>
      {
        // The handles are redriven first; turning the box on then shows them again.
        UpdateViewportControls();
        if (_showControls.Checked != false) _controls?.Show();
      };

      _keepInside = new CheckBox { Text = "Keep inside region", Checked = true, ToolTip = KeepInsideTip };
      _keepInside.CheckedChanged += (s, e) => RequestRegen();

      _rotationMode = new DropDown { ToolTip = "How each member is turned about the region normal." };
      foreach (RotationMode m in RotationModes) _rotationMode.Items.Add(RotationLabel(m));
      _rotationMode.SelectedIndex = 0;
      // A rotation mode change both swaps Angle and Reseed and rebuilds.
      _rotationMode.SelectedIndexChanged += (s, e) => { UpdateEnabled(); RequestRegen(); };

      _rotationAngleLabel = new Label { Text = "Angle" };
      _rotationAngle = HandleBox(ControlHandle.Rotation);
      _rotationAngle.ToolTip = "Rotation applied to every member, in degrees.";
      _rotationAngle.ValueCommitted += (s, e) => RequestRegen();
      _rotationAngleGroup = Spun(_rotationAngle);

      _reseedBtn = new Button { Text = "Reseed" };
      _reseedBtn.ToolTip = "Shuffle the random rotations.";
      // Each press raises the seed by one; CurrentSettings carries it into the crowd's record.
      _reseedBtn.Click += (s, e) => { _seed++; RequestRegen(); };

      _populateBtn = new Button { Text = "Populate", Width = ActionButtonWidth, Height = ActionButtonHeight };
      _populateBtn.ToolTip = "Fill the region with copies of the selected object.";
      _populateBtn.Click += (s, e) => OnPopulate();

      _updateBtn = new Button { Text = "Update", Width = ActionButtonWidth, Height = ActionButtonHeight };
      _updateBtn.ToolTip = "Rebuild the crowd being edited using the object selected in the library, keeping its region and settings.";
      _updateBtn.Click += (s, e) => OnUpdateObject();

      _status = new Label { Text = "Select an object and pick a region.", Wrap = WrapMode.Word };

      var libraryButtonRow = new StackLayout
      {
        Orientation = Orientation.Horizontal,
        Spacing = 4,
        Items = { _addBtn, _refreshBtn, _folderBtn },
      };

      var regionButtonRow = new StackLayout
      {
        Orientation = Orientation.Horizontal,
        Spacing = 6,
        VerticalContentAlignment = VerticalAlignment.Center,
        Items = { _autoDetect, _setRegionBtn, _extractRegionBtn, _unlinkRegionBtn },
      };

      // The pattern caption sizes to its text, and the empty expanding item pushes the fields to
      // the left.
      var arrangementRow = SnugRow(
        "Pattern", _pattern, _fitLabel, _fit, new StackLayoutItem((Control)null, true));

      // Captioned rows share RowLabelWidth; AxisGap lines single fields up under the spacing row's
      // X column.
      var spacingRow = Row("Spacing", _spacingXLabel, Spun(_spacingX), _spacingYLabel, _spacingYGroup, _spacingLock);
      _offsetRow = Row("Offset", AxisGap(), Spun(_offset));
      var scaleRow = Row("Scale", AxisGap(), Spun(_scale));
      _depthRow = Row("Depth", AxisGap(), _depthGroup);
      var rotationRow = Row("Rotation", AxisGap(), _rotationMode, _rotationAngleLabel, _rotationAngleGroup, _reseedBtn);
      _orderRow = Row("Order", AxisGap(), Spun(_order));
      _guideRow = Row("Guide", AxisGap(), _guideStatus, _setGuideBtn, _extractGuideBtn);
      _seedRow = Row("Side", AxisGap(), _seedStatus, _setSeedBtn);
      _attractorRow = Row("Attract", AxisGap(), _attractorStatus, _setAttractorBtn, _clearAttractorBtn);
      _attractorValueRow = new StackLayout
      {
        Orientation = Orientation.Vertical,
        Spacing = RowGap,
        HorizontalContentAlignment = HorizontalAlignment.Stretch,
        Items =
        {
          Row("Scale", _attractorXLabel, Spun(_attractorScaleX), _attractorYLabel, Spun(_attractorScaleY)),
          Row(string.Empty, _attractorZLabel, Spun(_attractorScaleZ), _attractorLock),
        },
      };
      _attractorReachRow = Row("Reach", AxisGap(), Spun(_attractorReach));

      var layout = new DynamicLayout { Padding = new Padding(6, 5), DefaultSpacing = new Size(6, 5) };

      // A Mac panel gives the preview no size of its own, so there it sits in a scroller
      // that stretches it over the whole pane.
      Control previewHost = _preview;
      if (Rhino.Runtime.HostUtils.RunningOnOSX)
      {
        previewHost = new Scrollable
        {
          Border = BorderType.Bezel,
          BackgroundColor = SystemColors.ControlBackground,
          ExpandContentWidth = true,
          ExpandContentHeight = true,
          Content = _preview,
        };
      }

      layout.AddRow(SectionLabel("Library"));
      // Side by side, starting at half each, with each pane at least LibraryPaneMinimum wide.
      _librarySplit = new Splitter
      {
        Orientation = Orientation.Horizontal,
        FixedPanel = SplitterFixedPanel.None,
        RelativePosition = 0.5,
        Panel1MinimumSize = LibraryPaneMinimum,
        Panel2MinimumSize = LibraryPaneMinimum,
        Height = 190,
        Panel1 = _tree,
        Panel2 = previewHost,
      };
      // Both resizing and loading can leave the divider at an edge, so both recentre it.
      _librarySplit.SizeChanged += (s, e) => CentreLibrarySplitIfCollapsed();
      _librarySplit.LoadComplete += (s, e) => CentreLibrarySplitIfCollapsed();

      layout.AddRow(_librarySplit);
      layout.AddRow(libraryButtonRow);
      layout.AddRow(_folderLabel);
      layout.AddRow((Control[])null);

      layout.AddRow(SectionLabel("Region"));
      layout.AddRow(regionButtonRow);
      layout.AddRow(_regionLabel);
      layout.AddRow((Control[])null);

      var actionRow = new StackLayout
      {
        Orientation = Orientation.Horizontal,
        Spacing = 6,
        VerticalContentAlignment = VerticalAlignment.Center,
        Items = { _populateBtn, _updateBtn },
      };

      var optionsRow = new StackLayout
      {
        Orientation = Orientation.Horizontal,
        Spacing = 6,
        VerticalContentAlignment = VerticalAlignment.Center,
        Items = { _keepInside, _fillGaps, _sizeToFit },
      };

      var formContent = new StackLayout
      {
        Orientation = Orientation.Vertical,
        Spacing = RowGap,
        Padding = new Padding(2, 4, 0, 4),
        HorizontalContentAlignment = HorizontalAlignment.Stretch,
        Items =
        {
          spacingRow,
          _offsetRow,
          scaleRow,
          _depthRow,
          rotationRow,
          _orderRow,
          Gap(SectionAir), Divider(), Gap(SectionAir),
          _guideRow,
          _seedRow,
          _attractorRow,
          _attractorValueRow,
          _attractorReachRow,
        },
      };

      // The value fields fold away under one heading; the pattern and the options stay in view.
      _valuesSection = new Expander
      {
        Header = new Label { Text = "Values", Font = SystemFonts.Default() },
        Content = formContent,
        Expanded = false,
      };

      var handlesRow = new StackLayout
      {
        Orientation = Orientation.Horizontal,
        Spacing = 6,
        VerticalContentAlignment = VerticalAlignment.Center,
        Items = { _showControls, _matchBtn },
      };

      var arrangementContent = new StackLayout
      {
        Orientation = Orientation.Vertical,
        Spacing = RowGap,
        HorizontalContentAlignment = HorizontalAlignment.Stretch,
        Items = { arrangementRow, optionsRow, _valuesSection, _deformRow },
      };

      layout.AddRow(SectionLabel("Arrangement"));
      layout.AddRow(arrangementContent);
      layout.AddRow(handlesRow);
      layout.AddRow(Gap(10));

      layout.AddRow(Divider());
      layout.AddRow(Gap(8));

      layout.AddRow(actionRow);
      layout.AddRow(_status);

      layout.Add((Control)null);

      var scroll = new Scrollable { Border = BorderType.None, ExpandContentWidth = true, ExpandContentHeight = true, Content = layout };

      // The panel only scrolls vertically; a horizontal offset is put back to zero.
      scroll.Scroll += (s, e) =>
      {
        var at = scroll.ScrollPosition;
        if (at.X != 0) scroll.ScrollPosition = new Eto.Drawing.Point(0, at.Y);
      };

      Content = scroll;

      // The panel can acquire width after it was first built, and its wrapping statements
      // must go with it, or they keep the width they were measured at.
      base.SizeChanged += (s, e) => FitWrappingLabels();
      scroll.SizeChanged += (s, e) => FitWrappingLabels();

      base.MouseDown += (s, e) => AppReady.Force();

      // Tooltips set so far are wrapped once here; those set later, such as the Fill gaps text and
      // the attractor scales, are wrapped where they are set.
      WrapToolTips(this);

      // The library loads before preferences, so the remembered object key can be selected.
      ReloadLibrary();

      // What the user last set survives restarting the application.
      var remembered = ReadPreferences();
      remembered.Overlay(CrowdControlPlugin.Instance);
      ApplyPreferences(remembered);
      WatchPreferences();

      UpdateEnabled();
    }

    // A new region starts from the default values rather than the last crowd's.
    void ResetValueSettings()
    {
      // The previous _loading value is put back, so a call made inside another load keeps it set.
      bool wasLoading = _loading;
      _loading = true;
      try
      {
        // Only values and picks are reset; the pattern and fit are left for SetRegion to choose.
        _spacingX.Value = 0;
        _spacingY.Value = 0;
        _scale.Value = 1;
        _offset.Value = 0;
        _order.Value = 1;
        _depth.Value = 0;
        _rotationAngle.Value = 0;
        _rotationMode.SelectedIndex = 0;
        _keepInside.Checked = true;
        _fillGaps.Checked = false;
        _sizeToFit.Checked = false;
        _deform.Checked = false;
        _wrapTolerance.Value = DocumentTolerance();
        _seed = 1;
        _regionSeed = Point3d.Unset;
        _rowDirection = Vector3d.Unset;
        _guideCurve = null;
        _guideId = Guid.Empty;
        _guideSig = null;
        _layoutSig = null;
        _regionUnlinked = false;
        _attractorRefs.Clear();
        _attractorSig = null;
        _attractorLock.Checked = true;
        _attractorScaleX.Value = DefaultAttractorScale;
        _attractorScaleY.Value = DefaultAttractorScale;
        _attractorScaleZ.Value = DefaultAttractorScale;
        _attractorReach.Value = 0;
        // The zeroed spacings become the reference, so the lock then keeps their difference rather
        // than a ratio.
        RememberSpacingRatio();
      }
      finally
      {
        _loading = wasLoading;
      }
    }

    void RememberSpacingRatio()
    {
      _lockedX = _spacingX.Value;
      _lockedY = _spacingY.Value;
    }

    void MatchLockedSpacing(ControlHandle handle)
    {
      // Only the two spacing handles have a partner; every other handle does nothing here.
      if (handle == ControlHandle.SpacingX)
      {
        MatchSpacing(_spacingX, _spacingY, _lockedX, _lockedY);
        return;
      }
      if (handle == ControlHandle.SpacingY)
        MatchSpacing(_spacingY, _spacingX, _lockedY, _lockedX);
    }

    // Keeps the ratio the lock was closed on — or the difference, where the reference is zero.
    void MatchSpacing(NumberBox from, NumberBox to, double reference, double follower)
    {
      if (_spacingLock == null || !_spacingLock.Checked) return;
      // The locked values, not the current ones, are the reference. Locked at X=1 and Y=2, setting
      // X to 2 gives Y = 2·(2/1) = 4. Locked at X=0 and Y=3, setting X to 1 gives Y = 3 + (1 − 0)
      // = 4.
      double wanted = Math.Abs(reference) > 1e-9
        ? follower * (from.Value / reference)
        : follower + (from.Value - reference);
      // The partner is written only when it differs by more than 1e-9.
      if (Math.Abs(to.Value - wanted) > 1e-9) to.Value = wanted;
    }

    NumberBox AttractorScaleField(string tip)
    {
      // Range 0 to 10 in steps of 0.1, starting at the default 0.5; committing a value spreads it
      // while the lock is closed, then rebuilds.
      var field = new NumberBox { MinValue = 0, MaxValue = 10, Increment = 0.1, DecimalPlaces = 2, Width = 70, Value = DefaultAttractorScale };
      field.ToolTip = WrapText(tip, TipWidth);
      field.ValueCommitted += (s, e) =>
      {
        SpreadAttractorScale(field);
        RequestRegen();
      };
      return field;
    }

    // With the lock held, one axis's value goes to the other two.
    void SpreadAttractorScale(NumberBox from)
    {
      // With the lock open, each axis keeps its own value.
      if (!_attractorLock.Checked) return;
      foreach (var other in new[] { _attractorScaleX, _attractorScaleY, _attractorScaleZ })
        if (other != from && Math.Abs(other.Value - from.Value) > 1e-12)
          other.Value = from.Value;
    }

    void CentreLibrarySplitIfCollapsed()
    {
      int width = _librarySplit.Width;
      // Recentres only when the divider lies inside either minimum margin: at width 300 and
      // position 40 it moves to 150, while a splitter of 140 or less is left alone.
      if (width <= 2 * LibraryPaneMinimum) return;
      int at = _librarySplit.Position;
      if (at >= LibraryPaneMinimum && at <= width - LibraryPaneMinimum) return;
      _librarySplit.Position = width / 2;
    }

    // The wrapping statements are sized to the width the panel actually has.
    void FitWrappingLabels()
    {
      var scroll = Content as Scrollable;
      // The usable width is the scroller's client width less LayoutInset; below MinimumLabelWidth
      // the labels keep their size.
      int width = (scroll != null ? scroll.ClientSize.Width : ClientSize.Width) - LayoutInset;
      if (width < MinimumLabelWidth) return;
      if (_regionLabel.Width != width) _regionLabel.Width = width;
      if (_status.Width != width) _status.Width = width;
    }

    static StackLayout Row(string caption, params object[] items) => RowWithCaption(caption, RowLabelWidth, items);

    // A row whose caption is as wide as its content.
    static StackLayout SnugRow(string caption, params object[] items) => RowWithCaption(caption, 0, items);

    static StackLayout RowWithCaption(string caption, int captionWidth, object[] items)
    {
      var row = new StackLayout
      {
        Orientation = Orientation.Horizontal,
        Spacing = LabelFieldGap,
        VerticalContentAlignment = VerticalAlignment.Center,
      };
      var label = new Label { Text = caption, TextAlignment = TextAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
      // A width of 0 lets the caption size itself.
      if (captionWidth > 0) label.Width = captionWidth;
      row.Items.Add(label);
      foreach (var item in items)
        row.Items.Add(item as StackLayoutItem ?? new StackLayoutItem((Control)item, false));
      return row;
    }

    /// <summary>
    /// An empty label as wide as an axis label lines a single field up under the X column of the
    /// spacing row.
    /// </summary>
    static Control AxisGap() => new Label { Width = AxisLabelWidth };

    // A number field with a spinner riding its right edge; a right-click offers its step sizes.
    static Control Spun(NumberBox field)
    {
      field.Height = FieldHeight;
      field.MouseDown += (s, e) =>
      {
        // A right-click opens the field's step menu and is marked handled.
        if (!e.Buttons.HasFlag(MouseButtons.Alternate)) return;
        field.StepMenu().Show(field);
        e.Handled = true;
      };
      var spinner = new Spinner(field) { Height = FieldHeight - 4 };
      var tile = new PixelLayout { Size = new Size(field.Width, FieldHeight) };
      tile.Add(field, 0, 0);
      // The spinner is laid 3 px in from the field's right edge and 2 px down, on a tile the size
      // of the field.
      tile.Add(spinner, field.Width - spinner.Width - 3, 2);
      return tile;
    }

    static string RotationLabel(RotationMode m) => m == RotationMode.Random ? "Random" : "Fixed";

    RotationMode CurrentRotation
    {
      get
      {
        int i = _rotationMode.SelectedIndex;
        // An out-of-range index, such as -1 with nothing selected, reads as Fixed.
        return i >= 0 && i < RotationModes.Length ? RotationModes[i] : RotationMode.Fixed;
      }
    }

    IArrangement CurrentArrangement => ArrangementChoice.Resolve(_currentPattern, _currentFit);

    // The lists follow the dimensionality of the filling, so they are rebuilt when it changes.
    void RefreshArrangementChoices()
    {
      bool threeD = _base != null;
      // A null value never equals a bool, so the first call always builds the lists.
      if (_choicesBuiltForThreeD == threeD) return;
      _choicesBuiltForThreeD = threeD;
      RebuildPatternList();
    }

    void RebuildPatternList()
    {
      _choicesBuiltForThreeD = _base != null;
      var available = ArrangementChoice.PatternsFor(_base != null, _wholeBase);
      // A current pattern this region cannot take falls back to the first available one.
      if (!available.Contains(_currentPattern)) _currentPattern = available[0];

      _suppressPattern = true;
      _pattern.Items.Clear();
      _patternValues.Clear();
      int? lastGroup = null;
      int selected = 0;
      foreach (var p in available)
      {
        int group = ArrangementChoice.PatternGroup(p);
        // A separator row, valued -1, goes between groups, so the selected index counts
        // separators: with groups {A, B} and {C}, C sits at index 3.
        if (lastGroup != null && group != lastGroup)
        {
          _pattern.Items.Add(GroupSep);
          _patternValues.Add((ArrangementPattern)(-1));
        }
        if (p == _currentPattern) selected = _patternValues.Count;
        _pattern.Items.Add(ArrangementChoice.PatternLabel(p, true));
        _patternValues.Add(p);
        lastGroup = group;
      }
      // The selection is set while suppressed, so OnPatternChanged does not run and no rebuild is
      // requested.
      _pattern.SelectedIndex = selected;
      _lastPatternIndex = selected;
      _suppressPattern = false;
      Retext(_pattern, false);

      // The fit list depends on the pattern, so it is rebuilt on every pattern rebuild.
      RebuildFitList();
    }

    void RebuildFitList()
    {
      var fits = ArrangementChoice.FitsFor(_currentPattern, _base != null, _wholeBase);
      // An empty fit list leaves _currentFit as it was, and the drop-down unselected at -1.
      if (fits.Count > 0 && !fits.Contains(_currentFit)) _currentFit = fits[0];
      _suppressFit = true;
      _fit.Items.Clear();
      _fitValues.Clear();
      int selected = 0;
      foreach (var f in fits)
      {
        if (f == _currentFit) selected = _fitValues.Count;
        _fit.Items.Add(ArrangementChoice.FitLabel(f, true));
        _fitValues.Add(f);
      }
      _fit.SelectedIndex = fits.Count > 0 ? selected : -1;
      _lastFitIndex = _fit.SelectedIndex;
      _fit.Enabled = true;
      _suppressFit = false;
      Retext(_fit, false);
    }

    // Puts each entry in its full or abbreviated form: full while the list is open, and
    // abbreviated for the selected entry once it closes. Entries already in the wanted form
    // are left alone.
    void Retext(DropDown list, bool open)
    {
      bool pattern = list == _pattern;
      int n = pattern ? _patternValues.Count : _fitValues.Count;
      // A list whose item count does not match its values is left alone.
      if (n == 0 || list.Items.Count != n) return;
      int idx = list.SelectedIndex;

      if (pattern) _suppressPattern = true;
      else _suppressFit = true;
      try
      {
        var texts = new string[n];
        bool changed = false;
        for (int i = 0; i < n; i++)
        {
          var p = pattern ? _patternValues[i] : ArrangementPattern.Grid;
          if (pattern && (int)p < 0)
          {
            texts[i] = list.Items[i].Text; // the separator row
            continue;
          }
          // Every entry is full while the list is open; once it closes, only the selected entry is
          // shortened.
          bool full = open || i != idx;
          texts[i] = pattern ? ArrangementChoice.PatternLabel(p, full)
                             : ArrangementChoice.FitLabel(_fitValues[i], full);
          if (texts[i] != list.Items[i].Text) changed = true;
        }
        if (!changed) return;

        // While open, only rows whose text changed are replaced in place; when closing, the list
        // is refilled and its selection put back.
        if (open)
        {
          for (int i = 0; i < n; i++)
            if (texts[i] != list.Items[i].Text)
              list.Items[i] = new ListItem { Text = texts[i] };
        }
        else
        {
          list.Items.Clear();
          for (int i = 0; i < n; i++) list.Items.Add(new ListItem { Text = texts[i] });
        }

        if (idx >= 0 && idx < list.Items.Count && list.SelectedIndex != idx)
          list.SelectedIndex = idx;
      }
      finally
      {
        if (pattern) _suppressPattern = false;
        else _suppressFit = false;
      }
    }

    void OnPatternChanged()
    {
      int i = _pattern.SelectedIndex;
      if (i < 0 || i >= _patternValues.Count) return;
      // Choosing the separator steps back to the previous real selection, with no rebuild.
      if ((int)_patternValues[i] < 0)
      {
        _suppressPattern = true;
        _pattern.SelectedIndex = _lastPatternIndex;
        _suppressPattern = false;
        return;
      }
      _lastPatternIndex = i;
      _currentPattern = _patternValues[i];
      RebuildFitList();
      UpdateArrangementControls();
      RequestRegen();
    }

    void OnFitChanged()
    {
      int i = _fit.SelectedIndex;
      if (i < 0 || i >= _fitValues.Count) return;
      _lastFitIndex = i;
      _currentFit = _fitValues[i];
      UpdateArrangementControls();
      RequestRegen();
    }

    // Which controls apply to the current pattern and region.
    void UpdateArrangementControls()
    {
      // Random has no fit, offset or order, and a single spacing labelled Gap that also serves as
      // Y, as EffectiveSpacingY shows.
      bool random = _currentPattern == ArrangementPattern.Random;
      bool threeD = _base != null;

      _fitLabel.Visible = !random;
      _fit.Visible = !random;
      if (random)
      {
        _spacingXLabel.Text = "Gap";
        _spacingYLabel.Visible = false;
        _spacingYGroup.Visible = false;
      }
      else
      {
        _spacingXLabel.Text = "X";
        _spacingYLabel.Text = "Y";
        _spacingYLabel.Visible = true;
        _spacingYGroup.Visible = true;
      }
      _offsetRow.Visible = !random;
      _orderRow.Visible = !random;

      _fillGaps.Visible = DivergenceApplies;
      if (_fillGaps.Visible)
        _fillGaps.ToolTip = WrapText(UvFit
          ? "Put a member into any spot the lattice left with room for one. No unwrap of a curved surface keeps distances true, so a lattice laid out in it is always a few members short in places — and a spot that is short of a member cannot be fixed by moving the others, only by putting one there. This sweeps the layout for room and uses it, widest gap first, without ever crowding what is already there."
          : "Add rows where curvature has pulled the others apart. Rows are cut at even steps through the region, which is not even across a surface that turns away — near the top of a dome the same step covers far more ground, so the rows spread out. This cuts extra rows between them and keeps the parts of them that have room, so a gap is filled by more row rather than by scatter.", TipWidth);
      _sizeToFit.Visible = true;
      _deformRow.Visible = DeformApplies;
      // Without a base, deform is unticked without asking.
      if (!DeformApplies) Untick(_deform);

      _depthRow.Visible = threeD;
      _guideRow.Visible = GuideApplies;
      _guideStatus.Text = GuideDescription();
      _seedRow.Visible = SideApplies;
      _seedStatus.Text = _regionSeed.IsValid ? "Picked" : "Automatic";
      _attractorStatus.Text = AttractorSummary();
      // The attractor scale and reach rows show only once there is at least one attractor.
      _attractorValueRow.Visible = _attractorRefs.Count > 0;
      _attractorReachRow.Visible = _attractorRefs.Count > 0;
    }

    /// <summary>
    /// Random and UV fits take no guide.
    /// </summary>
    bool GuideApplies => _currentPattern != ArrangementPattern.Random && !UvFit;

    bool UvFit => ArrangementChoice.IsUv(_currentFit);

    bool SizeToFitWanted => _sizeToFit.Checked == true;

    /// <summary>
    /// Deform counts only when it is ticked and a base exists.
    /// </summary>
    bool DeformWanted => _deform.Checked == true && DeformApplies;

    bool DeformApplies => _base != null;

    // Deforming is slow, so turning it on is confirmed first.
    void DeformToggled()
    {
      // A change made by code skips both the confirmation and the rebuild.
      if (_loading) return;
      if (_deform.Checked != true)
      {
        RequestRegen();
        return;
      }
      // The confirmation gets the edited crowd's member count, or 0 with no crowd; a refusal
      // unticks the box without rebuilding.
      if (!CrowdPicks.ConfirmDeform(MemberCount()))
      {
        Untick(_deform);
        return;
      }
      RequestRegen();
    }

    void Untick(CheckBox box)
    {
      // _loading is held while the box is cleared, so DeformToggled neither asks nor rebuilds; the
      // flag is then put back as it was.
      if (box == null || box.Checked != true) return;
      bool wasLoading = _loading;
      _loading = true;
      try { box.Checked = false; }
      finally { _loading = wasLoading; }
    }

    static double DocumentTolerance()
    {
      try
      {
        // Falls back to 0.001 when there is no document, the tolerance is not positive, or reading
        // it throws.
        double tolerance = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0;
        if (tolerance > 0) return tolerance;
      }
      catch { }
      return 0.001;
    }

    int MemberCount()
    {
      var doc = Doc;
      // 0 with no document or no crowd being edited.
      if (doc == null || _crowdId == Guid.Empty) return 0;
      return CrowdStore.FindMembers(doc, _crowdId).Count;
    }

    /// <summary>
    /// Fill gaps applies only to a lattice pattern under the Wrapped or UV fit.
    /// </summary>
    bool DivergenceApplies =>
      _currentPattern != ArrangementPattern.Random
      && (_currentFit == ArrangementFit.Wrapped || _currentFit == ArrangementFit.Uv);

    /// <summary>
    /// Only a curve region on a closed base has two sides to choose between.
    /// </summary>
    bool SideApplies => _base != null && !_wholeBase && _base.IsClosed;

    /// <summary>
    /// Under Random the single Gap value serves for both directions.
    /// </summary>
    double EffectiveSpacingY => _currentPattern != ArrangementPattern.Random ? _spacingY.Value : _spacingX.Value;

    string GuideDescription()
    {
      // Checked in this order: a UV fit overrides any guide, a curve overrides a fixed direction,
      // and with neither the rows are automatic.
      if (UvFit) return "Rows follow the texture mapping";
      if (LiveGuideCurve() != null) return "Following a curve";
      if (_rowDirection.IsValid) return "Fixed direction";
      return "Automatic";
    }

    protected override void OnLoad(EventArgs e)
    {
      base.OnLoad(e);

      // Whatever edits the document is noticed wherever it comes from, and not only
      // from this panel.
      Subscribe();
      // The crowd the handles hold is read before Drive is handed this panel's crowd id, which may
      // be empty.
      var handed = CrowdHandles.Shared.ArmedCrowd;
      CrowdHandles.Shared.Drive(this, new ValueBridge(this), BadgeCommands, RememberAnchor, _crowdId);

      // A crowd whose members are still in the document is edited, not converted.
      AdoptHandleCrowd(handed);

      // Then the current selection is tried as a region.
      TryAutoArmRegion();
    }

    void AdoptHandleCrowd(Guid handed)
    {
      // The handed crowd wins over the panel's own; a crowd with no stored settings or no members
      // left is not adopted.
      var id = handed != Guid.Empty ? handed : _crowdId;
      if (id == Guid.Empty) return;
      var doc = Doc;
      if (doc == null) return;
      var data = CrowdStore.Load(doc, id);
      if (data == null) return;
      if (CrowdStore.FindMembers(doc, id).Count == 0) return;

      AdoptCrowd(id, data);
    }

    protected override void OnUnLoad(EventArgs e)
    {
      // Unsubscribes first, closes any open gesture record, then hands the handles back with the
      // crowd being edited.
      Unsubscribe();
      EndLiveUndo();
      CrowdHandles.Shared.Release(this, _crowdId);
      base.OnUnLoad(e);
    }
  }
}
