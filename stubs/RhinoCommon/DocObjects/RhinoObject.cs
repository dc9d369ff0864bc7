// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.DocObjects;

public partial class RhinoObject : Rhino.DocObjects.ModelComponent
{
  static uint _serials;
  Mesh[] _meshes;
  readonly List<ComponentIndex> _picked = new();
  internal RhinoDoc Doc;
  internal InstanceDefinition Owner;
  internal bool IsDeleted, Selected;
  internal int Slot;
  // Texture mapping per channel, with the transform the object went through since it was set.
  internal Dictionary<int, (TextureMapping Mapping, Transform Xform)> Mappings = new();

  internal RhinoObject(GeometryBase geometry, ObjectAttributes attributes)
  {
    Geometry = geometry;
    Attributes = attributes ?? new ObjectAttributes();
    RuntimeSerialNumber = ++_serials;
  }
  internal static RhinoObject Create(GeometryBase geometry, ObjectAttributes attributes) =>
    geometry is InstanceReferenceGeometry reference ? new InstanceObject(reference, attributes) : new RhinoObject(geometry, attributes);

  public int CreateMeshes(MeshType meshType, MeshingParameters parameters, bool ignoreCustomParameters)
  {
    _meshes = RenderMeshes(parameters ?? MeshingParameters.Default);
    return _meshes.Length;
  }
  // Render meshes are made the first time they are wanted, as a shaded view would.
  public Mesh[] GetMeshes(MeshType meshType) => (Mesh[])(_meshes ??= RenderMeshes(MeshingParameters.Default)).Clone();
  Mesh[] RenderMeshes(MeshingParameters parameters) => Geometry switch
  {
    Mesh mesh => new[] { mesh },
    Brep brep => Mesh.CreateFromBrep(brep, parameters),
    Extrusion extrusion => Mesh.CreateFromBrep(extrusion.ToBrep(true), parameters),
    Surface surface => Mesh.CreateFromBrep(Brep.CreateFromSurface(surface), parameters),
    SubD subd => new[] { Mesh.CreateFromSubD(subd, 3) },
    _ => null,
  } ?? Array.Empty<Mesh>();
  public ComponentIndex[] GetSelectedSubObjects() => _picked.Count == 0 ? null : _picked.ToArray();
  public int[] GetTextureChannels() => Mappings.Keys.Order().ToArray();
  public TextureMapping GetTextureMapping(int channel, out Transform objectTransform)
  {
    var found = Mappings.TryGetValue(channel, out var m);
    objectTransform = found ? m.Xform : Transform.Identity;
    return found ? m.Mapping : null;
  }
  public int Select(bool on)
  {
    if (Doc == null || IsDeleted || Owner != null || (on && !Visible)) return 0;
    if (Selected != on)
    {
      Selected = on;
      Doc.RaiseSelection(on, this);
    }
    return on ? 1 : 0;
  }
  public ObjectAttributes Attributes { get; internal set; }
  public GeometryBase Geometry { get; internal set; }
  public bool IsInstanceDefinitionGeometry => Owner != null;
  public ObjectType ObjectType => Geometry switch
  {
    Rhino.Geometry.Point => ObjectType.Point,
    PointCloud => ObjectType.PointSet,
    Curve => ObjectType.Curve,
    Brep brep => brep.Faces.Count == 1 ? ObjectType.Surface : ObjectType.Brep,
    Extrusion => ObjectType.Extrusion,
    Surface => ObjectType.Surface,
    Mesh => ObjectType.Mesh,
    SubD => ObjectType.SubD,
    InstanceReferenceGeometry => ObjectType.InstanceReference,
    _ => ObjectType.None,
  };
  public uint RuntimeSerialNumber { get; }
  public bool Visible => Attributes.Visible && (Doc == null || Owner != null || Doc.Layers.Shows(Attributes.LayerIndex));
  // Picks or drops one component, as a sub-object click does; the object counts as selected
  // only when it is picked whole.
  public int SelectSubObject(ComponentIndex componentIndex, bool select, bool syncHighlight)
  {
    if (Doc == null || IsDeleted || Owner != null) return 0;
    if (select == _picked.Contains(componentIndex)) return select ? 1 : 0;
    if (select) _picked.Add(componentIndex); else _picked.Remove(componentIndex);
    Doc.RaiseSelection(select, this);
    return select ? 1 : 0;
  }
  internal bool ClearSubObjects()
  {
    bool any = _picked.Count > 0;
    _picked.Clear();
    return any;
  }
  // The same object after a change of geometry: a new runtime serial number, the same id.
  internal RhinoObject With(GeometryBase geometry, Transform moved)
  {
    var o = Create(geometry, Attributes.Duplicate());
    o.Id = Id;
    o.Doc = Doc;
    o.Selected = Selected;
    foreach (var (channel, m) in Mappings) o.Mappings[channel] = (m.Mapping, moved * m.Xform);
    return o;
  }
}
