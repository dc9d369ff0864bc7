// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino;

public sealed partial class RhinoDoc
{
  /// <summary>
  /// RhinoCommon also lets plug-ins set the model tolerance and unit system, but here their setters
  /// are internal, so only the host side can change them.
  /// </summary>
  static uint _docs;

  RhinoDoc(bool headless)
  {
    IsHeadless = headless;
    RuntimeSerialNumber = ++_docs;
    Objects = new ObjectTable(this);
    Layers = new LayerTable(this);
    Groups = new GroupTable();
    InstanceDefinitions = new InstanceDefinitionTable(this);
    Strings = new StringTable(this);
  }

  /// <summary>
  /// The template path is ignored. The new document starts empty with millimetres and a 0.001
  /// tolerance, whereas RhinoCommon builds the headless document from the template file it is
  /// given.
  /// </summary>
  public static RhinoDoc CreateHeadless(string file3dmTemplatePath) => new(true);
  public static RhinoDoc ActiveDoc { get; internal set; }
  public GroupTable Groups { get; }
  public InstanceDefinitionTable InstanceDefinitions { get; }
  public bool IsHeadless { get; }
  public LayerTable Layers { get; }
  public double ModelAbsoluteTolerance { get; internal set; } = 0.001;
  public UnitSystem ModelUnitSystem { get; internal set; } = UnitSystem.Millimeters;
  public bool Modified { get; set; }
  public ObjectTable Objects { get; }
  public uint RuntimeSerialNumber { get; }
  public StringTable Strings { get; }
  public ViewTable Views { get; } = new();

  public string GetUnitSystemName(bool modelUnits, bool capitalize, bool singular, bool abbreviate)
  {
    // modelUnits is ignored, so this always names the model unit system. RhinoCommon names the
    // page unit system when modelUnits is false.
    var u = ModelUnitSystem;
    if (u is UnitSystem.None or UnitSystem.Unset) return "";
    var abbreviation = u switch
    {
      UnitSystem.Microns => "µm", UnitSystem.Millimeters => "mm", UnitSystem.Centimeters => "cm", UnitSystem.Meters => "m",
      UnitSystem.Kilometers => "km", UnitSystem.Microinches => "µin", UnitSystem.Mils => "mil", UnitSystem.Inches => "in",
      UnitSystem.Feet => "ft", UnitSystem.Miles => "mi", UnitSystem.Angstroms => "Å", UnitSystem.Nanometers => "nm",
      UnitSystem.Decimeters => "dm", UnitSystem.Dekameters => "dam", UnitSystem.Hectometers => "hm", UnitSystem.Megameters => "Mm",
      UnitSystem.Gigameters => "Gm", UnitSystem.Yards => "yd", UnitSystem.PrinterPoints => "pt", UnitSystem.PrinterPicas => "pc",
      UnitSystem.NauticalMiles => "nmi", UnitSystem.AstronomicalUnits => "AU", UnitSystem.LightYears => "ly", UnitSystem.Parsecs => "pc",
      _ => null,
    };
    if (abbreviate && abbreviation != null) return abbreviation;
    var name = System.Text.RegularExpressions.Regex.Replace(u.ToString(), "(?<!^)([A-Z])", " $1").ToLowerInvariant();
    if (singular) name = name.EndsWith("feet") ? name[..^4] + "foot" : name.EndsWith("inches") ? name[..^2] : name.TrimEnd('s');
    return capitalize ? char.ToUpperInvariant(name[0]) + name[1..] : name;
  }

  // --- Events: raised where the CAD program raises them, with this document as the sender.
  public static event System.EventHandler<Rhino.DocObjects.RhinoObjectEventArgs> AddRhinoObject;
  public static event System.EventHandler<Rhino.DocObjects.RhinoAfterTransformObjectsEventArgs> AfterTransformObjects;
  public static event System.EventHandler<Rhino.DocObjects.RhinoTransformObjectsEventArgs> BeforeTransformObjects;
  public static event System.EventHandler<Rhino.DocumentOpenEventArgs> BeginOpenDocument;
  public static event System.EventHandler<Rhino.DocObjects.RhinoObjectEventArgs> DeleteRhinoObject;
  public static event System.EventHandler<Rhino.DocObjects.RhinoDeselectAllObjectsEventArgs> DeselectAllObjects;
  public static event System.EventHandler<Rhino.DocObjects.RhinoObjectSelectionEventArgs> DeselectObjects;
  public static event System.EventHandler<Rhino.DocumentOpenEventArgs> EndOpenDocument;
  public static event System.EventHandler<Rhino.DocObjects.Tables.InstanceDefinitionTableEventArgs> InstanceDefinitionTableEvent;
  public static event System.EventHandler<Rhino.DocObjects.RhinoReplaceObjectEventArgs> ReplaceRhinoObject;
  public static event System.EventHandler<Rhino.DocObjects.RhinoObjectSelectionEventArgs> SelectObjects;
  public static event System.EventHandler<Rhino.RhinoDoc.TextureMappingEventArgs> TextureMappingEvent;
  public static event System.EventHandler<Rhino.DocObjects.RhinoObjectEventArgs> UndeleteRhinoObject;

  public class TextureMappingEventArgs : System.EventArgs
  {
    internal TextureMappingEventArgs(RhinoDoc doc) => Document = doc;
    public RhinoDoc Document { get; }
  }

  internal void RaiseAdd(RhinoObject o) => AddRhinoObject?.Invoke(this, new RhinoObjectEventArgs(o));
  internal void RaiseDelete(RhinoObject o) => DeleteRhinoObject?.Invoke(this, new RhinoObjectEventArgs(o));
  internal void RaiseUndelete(RhinoObject o) => UndeleteRhinoObject?.Invoke(this, new RhinoObjectEventArgs(o));
  internal void RaiseReplace(RhinoObject from, RhinoObject to) => ReplaceRhinoObject?.Invoke(this, new RhinoReplaceObjectEventArgs(from, to));
  /// <summary>
  /// The object is not passed on: the selection arguments carry no objects here, whereas
  /// RhinoCommon's arguments list the objects selected or deselected.
  /// </summary>
  internal void RaiseSelection(bool on, RhinoObject o) => (on ? SelectObjects : DeselectObjects)?.Invoke(this, new RhinoObjectSelectionEventArgs());
  internal void RaiseDeselectAll() => DeselectAllObjects?.Invoke(this, new RhinoDeselectAllObjectsEventArgs());
  internal void RaiseBeforeTransform(RhinoTransformObjectsEventArgs e) => BeforeTransformObjects?.Invoke(this, e);
  internal void RaiseAfterTransform(uint id) => AfterTransformObjects?.Invoke(this, new RhinoAfterTransformObjectsEventArgs(id));
  internal void RaiseDefinition(InstanceDefinitionTableEventType type, InstanceDefinition idef) =>
    InstanceDefinitionTableEvent?.Invoke(this, new InstanceDefinitionTableEventArgs(this, type, idef));
  internal void RaiseMapping() => TextureMappingEvent?.Invoke(this, new TextureMappingEventArgs(this));

  // --- Undo: each record is the list of changes made while it was open, each change a pair of
  // actions that take it back and put it back. Changes made outside any record gather into one
  // record per act (an act ends at each idle pass of the program and at each command).
  sealed class UndoRecord
  {
    public int Act;
    public readonly List<(Action Undo, Action Redo)> Steps = new();
  }
  internal static int Act;
  readonly List<UndoRecord> _undo = new(), _redo = new();
  readonly List<uint> _openRecords = new();
  UndoRecord _open, _loose;
  uint _records;

  public bool UndoActive { get; private set; }
  public bool RedoActive { get; private set; }

  public uint BeginUndoRecord(string description)
  {
    if (UndoActive || RedoActive) return 0;
    if (_openRecords.Count == 0) { _open = new UndoRecord(); _loose = null; }
    _openRecords.Add(++_records);
    return _records;
  }
  public bool EndUndoRecord(uint undoRecordSerialNumber)
  {
    if (!_openRecords.Remove(undoRecordSerialNumber)) return false;
    if (_openRecords.Count == 0)
    {
      if (_open.Steps.Count > 0) Push(_open);
      _open = null;
    }
    return true;
  }
  // Notes a change already made, with how to take it back and put it back.
  internal void Record(Action undo, Action redo)
  {
    Modified = true;
    if (UndoActive || RedoActive || IsHeadless) return;
    if (_open != null) { _open.Steps.Add((undo, redo)); return; }
    if (_loose == null || _loose.Act != Act) Push(_loose = new UndoRecord { Act = Act });
    _loose.Steps.Add((undo, redo));
  }
  void Push(UndoRecord r)
  {
    _undo.Add(r);
    _redo.Clear();
  }

  // Host side: the program opens, saves and edits the document through these.
  internal static RhinoDoc New() => ActiveDoc = new RhinoDoc(false);
  internal static RhinoDoc OpenFile(string path)
  {
    var model = File3dm.Read(path);
    if (model == null) return null;
    var doc = new RhinoDoc(false);
    BeginOpenDocument?.Invoke(doc, new DocumentOpenEventArgs(false));
    model.LoadInto(doc);
    doc.Modified = false;
    ActiveDoc = doc;
    EndOpenDocument?.Invoke(doc, new DocumentOpenEventArgs(false));
    return doc;
  }
  public bool SaveAs(string path)
  {
    if (!File3dm.From(this).Write(path, new File3dmWriteOptions())) return false;
    Modified = false;
    return true;
  }
  public bool Undo() => Step(_undo, _redo, true);
  public bool Redo() => Step(_redo, _undo, false);
  bool Step(List<UndoRecord> from, List<UndoRecord> to, bool undo)
  {
    if (_open != null || from.Count == 0) return false;
    _loose = null;
    var r = from[^1];
    from.RemoveAt(from.Count - 1);
    if (undo) UndoActive = true; else RedoActive = true;
    try
    {
      if (undo) for (int i = r.Steps.Count - 1; i >= 0; i--) r.Steps[i].Undo();
      else foreach (var s in r.Steps) s.Redo();
    }
    finally { UndoActive = RedoActive = false; }
    to.Add(r);
    Modified = true;
    return true;
  }
}
