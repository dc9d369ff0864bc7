// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.DocObjects.Tables;

public sealed partial class ObjectTable : System.Collections.Generic.IEnumerable<Rhino.DocObjects.RhinoObject>
{
  static uint _transforms;
  readonly RhinoDoc _doc;
  // Every object in the order added, deleted ones included; the live ones by id.
  readonly List<RhinoObject> _all = new();
  readonly Dictionary<Guid, RhinoObject> _live = new();

  internal ObjectTable(RhinoDoc doc) => _doc = doc;

  public Guid Add(GeometryBase geometry, ObjectAttributes attributes) =>
    geometry == null || !geometry.IsValid ? Guid.Empty : Added(RhinoObject.Create(geometry.Duplicate(), attributes?.Duplicate()));
  public Guid AddCurve(Curve curve) => Add(curve, null);
  public Guid AddInstanceObject(int instanceDefinitionIndex, Transform instanceXform, ObjectAttributes attributes)
  {
    var idef = _doc.InstanceDefinitions[instanceDefinitionIndex];
    return idef == null || idef.IsDeleted ? Guid.Empty
      : Added(new InstanceObject(new InstanceReferenceGeometry(idef, instanceXform), attributes?.Duplicate()));
  }
  Guid Added(RhinoObject o)
  {
    if (!_doc.Layers.Exists(o.Attributes.LayerIndex)) o.Attributes.LayerIndex = _doc.Layers.CurrentLayerIndex;
    Load(o);
    _doc.Record(() => Remove(o), () => Restore(o));
    return o.Id;
  }
  // Adds an object read from a file, with no undo.
  internal void Load(RhinoObject o)
  {
    o.Doc = _doc;
    o.Slot = _all.Count;
    _all.Add(o);
    _live[o.Id] = o;
    _doc.RaiseAdd(o);
  }
  // A selected object leaves the selection as it goes, with the deselect event.
  void Remove(RhinoObject o)
  {
    if (o.Selected | o.ClearSubObjects()) { o.Selected = false; _doc.RaiseSelection(false, o); }
    o.IsDeleted = true;
    _live.Remove(o.Id);
    _doc.RaiseDelete(o);
  }
  void Restore(RhinoObject o)
  {
    o.IsDeleted = false;
    _live[o.Id] = o;
    _doc.RaiseUndelete(o);
  }
  void Swap(RhinoObject from, RhinoObject to)
  {
    _all[to.Slot = from.Slot] = to;
    from.IsDeleted = true;
    to.IsDeleted = false;
    _live[to.Id] = to;
    _doc.RaiseReplace(from, to);
  }
  internal void Replace(RhinoObject from, RhinoObject to)
  {
    Swap(from, to);
    _doc.Record(() => Swap(to, from), () => Swap(from, to));
  }
  public bool Delete(Guid objectId, bool quiet)
  {
    var o = FindId(objectId);
    if (o == null) return false;
    Remove(o);
    _doc.Record(() => Restore(o), () => Remove(o));
    return true;
  }
  public RhinoObject FindId(Guid id) => _live.GetValueOrDefault(id);
  public IEnumerable<RhinoObject> GetObjectList(ObjectEnumeratorSettings settings) =>
    _all.Where(o => o.IsDeleted ? settings.DeletedObjects : o.Visible ? settings.NormalObjects : settings.HiddenObjects).ToArray();
  public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips) => _all.Where(o => !o.IsDeleted && o.Selected).ToArray();
  public bool ModifyAttributes(RhinoObject obj, ObjectAttributes newAttributes, bool quiet)
  {
    var o = obj == null ? null : FindId(obj.Id);
    if (o == null || newAttributes == null) return false;
    var (was, now) = (o.Attributes, newAttributes.Duplicate());
    if (!_doc.Layers.Exists(now.LayerIndex)) now.LayerIndex = was.LayerIndex;
    o.Attributes = now;
    _doc.Record(() => o.Attributes = was, () => o.Attributes = now);
    return true;
  }
  public int UnselectAll()
  {
    int n = 0;
    foreach (var o in _all)
      if (o.Selected | o.ClearSubObjects()) { o.Selected = false; n++; }
    if (n > 0) _doc.RaiseDeselectAll();
    return n;
  }
  public IEnumerator<Rhino.DocObjects.RhinoObject> GetEnumerator() => _all.Where(o => !o.IsDeleted).ToList().GetEnumerator();
  System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

  // Host side: Move, Copy, Paste and texture mapping edits, raising what the CAD program raises.
  // Moves (replaces) or copies several objects as one transform; copies of grouped objects go into new groups.
  internal void Transform(IReadOnlyList<RhinoObject> objects, Transform xform, bool deleteOriginal)
  {
    var live = objects.Select(o => FindId(o.Id)).Where(o => o != null).ToArray();
    uint id = ++_transforms;
    _doc.RaiseBeforeTransform(new RhinoTransformObjectsEventArgs(live, !deleteOriginal, xform, id));
    var groups = new Dictionary<int, int>();
    var record = _doc.BeginUndoRecord("Transform");
    try
    {
      foreach (var o in live)
      {
        var g = o.Geometry.Duplicate();
        if (!g.Transform(xform)) continue;
        var moved = o.With(g, xform);
        if (deleteOriginal)
        {
          Replace(o, moved);
          continue;
        }
        AddCopy(moved, groups);
      }
    }
    finally
    {
      _doc.RaiseAfterTransform(id);
      _doc.EndUndoRecord(record);
    }
  }
  // A copy added with a fresh id, unselected, each of its groups mapped to a new group.
  void AddCopy(RhinoObject copy, Dictionary<int, int> groups)
  {
    copy.Id = Guid.NewGuid();
    copy.Selected = false;
    copy.Attributes.RemapGroups(i => groups.TryGetValue(i, out var n) ? n : groups[i] = _doc.Groups.Add());
    Added(copy);
  }
  // Pastes copies of the objects in place, one undo step, added outside any transform as a paste is.
  internal void Paste(IReadOnlyList<RhinoObject> objects)
  {
    var groups = new Dictionary<int, int>();
    var record = _doc.BeginUndoRecord("Paste");
    foreach (var o in objects) AddCopy(o.With(o.Geometry.Duplicate(), Rhino.Geometry.Transform.Identity), groups);
    _doc.EndUndoRecord(record);
  }
  public bool ModifyTextureMapping(RhinoObject obj, int channel, TextureMapping mapping)
  {
    var o = obj == null ? null : FindId(obj.Id);
    if (o == null) return false;
    bool had = o.Mappings.TryGetValue(channel, out var was);
    var now = (mapping, Rhino.Geometry.Transform.Identity);
    void Set(bool has, (TextureMapping, Transform) m)
    {
      if (has) o.Mappings[channel] = m; else o.Mappings.Remove(channel);
      _doc.RaiseMapping();
    }
    Set(mapping != null, now);
    _doc.Record(() => Set(had, was), () => Set(mapping != null, now));
    return true;
  }
}
