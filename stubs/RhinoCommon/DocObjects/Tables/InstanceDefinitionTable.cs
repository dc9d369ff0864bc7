// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.DocObjects.Tables;

public sealed partial class InstanceDefinitionTable
{
  readonly RhinoDoc _doc;
  readonly List<InstanceDefinition> _defs = new();

  internal InstanceDefinitionTable(RhinoDoc doc) => _doc = doc;
  // The geometry is kept relative to the base point, which lands on the origin.
  public int Add(string name, string description, Point3d basePoint, IEnumerable<GeometryBase> geometry, IEnumerable<ObjectAttributes> attributes)
  {
    if (string.IsNullOrWhiteSpace(name) || Find(name) != null || geometry == null) return -1;
    var idef = new InstanceDefinition(name, description ?? "") { Doc = _doc };
    idef.SetObjects(geometry, attributes, Transform.Translation(-basePoint.X, -basePoint.Y, -basePoint.Z));
    if (idef.Objects.Length == 0) return -1;
    Append(idef);
    _doc.RaiseDefinition(InstanceDefinitionTableEventType.Added, idef);
    _doc.Record(() => SetDeleted(idef, true), () => SetDeleted(idef, false));
    return idef.Index;
  }
  internal void Append(InstanceDefinition idef)
  {
    idef.Doc = _doc;
    idef.Index = _defs.Count;
    foreach (var piece in idef.Objects) piece.Doc = _doc;
    _defs.Add(idef);
  }
  void SetDeleted(InstanceDefinition idef, bool deleted)
  {
    idef.IsDeleted = deleted;
    _doc.RaiseDefinition(deleted ? InstanceDefinitionTableEventType.Deleted : InstanceDefinitionTableEventType.Undeleted, idef);
  }
  /// <summary>
  /// The quiet argument is ignored in this stub, which never shows a message; in RhinoCommon it
  /// suppresses the warning shown when the delete cannot be done.
  /// </summary>
  public bool Delete(int idefIndex, bool deleteReferences, bool quiet)
  {
    var idef = this[idefIndex];
    if (idef == null || idef.IsDeleted) return false;
    var references = idef.GetReferences(0);
    if (references.Length > 0 && !deleteReferences) return false;
    var record = _doc.BeginUndoRecord("Delete block");
    foreach (var r in references) _doc.Objects.Delete(r.Id, true);
    SetDeleted(idef, true);
    _doc.Record(() => SetDeleted(idef, false), () => SetDeleted(idef, true));
    _doc.EndUndoRecord(record);
    return true;
  }
  public InstanceDefinition Find(string instanceDefinitionName) =>
    _defs.FirstOrDefault(d => !d.IsDeleted && string.Equals(d.Name, instanceDefinitionName, StringComparison.OrdinalIgnoreCase));
  /// <summary>
  /// The quiet argument is ignored here as in Delete; in RhinoCommon it suppresses the message
  /// shown when an illegal change is attempted.
  /// </summary>
  public bool Modify(InstanceDefinition idef, string newName, string newDescription, bool quiet)
  {
    var d = idef == null ? null : this[idef.Index];
    if (d is not { IsDeleted: false } || string.IsNullOrWhiteSpace(newName) || Find(newName) is { } other && other != d) return false;
    var (name, description) = (d.Name, d.Description);
    void Set(string n, string s)
    {
      d.Name = n;
      d.Description = s;
      _doc.RaiseDefinition(InstanceDefinitionTableEventType.Modified, d);
    }
    Set(newName, newDescription ?? "");
    _doc.Record(() => Set(name, description), () => Set(newName, newDescription ?? ""));
    return true;
  }
  public bool ModifyGeometry(int idefIndex, IEnumerable<GeometryBase> newGeometry, IEnumerable<ObjectAttributes> newAttributes)
  {
    var d = this[idefIndex];
    if (d is not { IsDeleted: false } || newGeometry == null) return false;
    var was = d.Objects;
    d.SetObjects(newGeometry, newAttributes, Transform.Identity);
    var now = d.Objects;
    if (now.Length == 0) { d.Objects = was; return false; }
    void Set(RhinoObject[] pieces)
    {
      d.Objects = pieces;
      _doc.RaiseDefinition(InstanceDefinitionTableEventType.Modified, d);
    }
    Set(now);
    _doc.Record(() => Set(was), () => Set(now));
    return true;
  }
  public InstanceDefinition this[int index] => index >= 0 && index < _defs.Count ? _defs[index] : null;
  internal IEnumerable<InstanceDefinition> Live => _defs.Where(d => !d.IsDeleted);
}
