// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Input.Custom;

// Takes objects of the active document by name or id, each optionally followed by a face index
// ("Sphere 3": its fourth face) or an edge index ("Sphere e2"); several are separated by spaces or
// commas. Objects already selected are taken without asking when pre-selection is on.
public partial class GetObject : Rhino.Input.Custom.GetBaseClass
{
  static readonly ComponentIndex Whole = new(ComponentIndexType.InvalidType, -1);
  ObjectType _filter;
  bool _subObjects = true, _deselectAll = true, _preSelect = true, _ignoreUnacceptable = true;
  GetObjectGeometryFilter _custom;
  readonly List<ObjRef> _picked = new();

  public GetObject() { }
  public void EnablePreSelect(bool enable, bool ignoreUnacceptablePreselectedObjects) =>
    (_preSelect, _ignoreUnacceptable) = (enable, ignoreUnacceptablePreselectedObjects);
  public GetResult Get() => Pick(1, 1);
  public GetResult GetMultiple(int minimumNumber, int maximumNumber) => Pick(Math.Max(1, minimumNumber), maximumNumber);
  public ObjRef Object(int index) => _picked[index];
  public void SetCustomGeometryFilter(GetObjectGeometryFilter filter) => _custom = filter;
  /// <summary>
  /// The stub gives DeselectAllBeforePostSelect, GeometryFilter and SubObjectSelect setters only,
  /// while RhinoCommon lets each of them be read as well.
  /// </summary>
  public bool DeselectAllBeforePostSelect { set => _deselectAll = value; }
  public ObjectType GeometryFilter { set => _filter = value; }
  public int ObjectCount => _picked.Count;
  public bool SubObjectSelect { set => _subObjects = value; }

  GetResult Pick(int min, int max)
  {
    _picked.Clear();
    var doc = RhinoDoc.ActiveDoc;
    if (doc == null) return GetResult.Cancel;
    if (_preSelect)
    {
      var selected = doc.Objects.GetSelectedObjects(false, false)
        .SelectMany(o => o.GetSelectedSubObjects() is { Length: > 0 } parts ? parts.Select(ci => (o, ci)) : new[] { (o, Whole) }).ToList();
      var usable = selected.Where(Accepts).ToList();
      if (usable.Count >= min && (_ignoreUnacceptable || usable.Count == selected.Count))
        return Take(usable, max);
    }
    return Ask(answer =>
    {
      var usable = Parse(doc, answer)?.Where(Accepts).ToList();
      if (usable == null) return null;
      if (usable.Count < min)
      {
        Console.WriteLine(usable.Count == 0 ? "That can't be picked here." : $"Pick at least {min}.");
        return null;
      }
      if (_deselectAll) doc.Objects.UnselectAll();
      Select(usable);
      return Take(usable, max);
    });
  }

  GetResult Take(List<(RhinoObject o, ComponentIndex ci)> picks, int max)
  {
    // A maximum of zero or less keeps every pick, and -1 is handled the same way here, whereas
    // RhinoCommon treats -1 as ending the pick once the minimum is reached; a positive maximum
    // keeps only the first that many picks and drops the rest without asking again.
    _picked.AddRange(picks.Take(max > 0 ? max : picks.Count).Select(p => new ObjRef(p.o, p.ci)));
    return GetResult.Object;
  }

  bool Accepts((RhinoObject o, ComponentIndex ci) pick)
  {
    var (o, ci) = pick;
    var kind = ci.ComponentIndexType;
    if (kind != ComponentIndexType.InvalidType && !_subObjects) return false;
    bool edge = kind is ComponentIndexType.BrepEdge or ComponentIndexType.ExtrusionWallEdge or ComponentIndexType.MeshTopologyEdge or ComponentIndexType.SubdEdge;
    ObjectType wanted = !edge ? o.ObjectType : kind == ComponentIndexType.MeshTopologyEdge ? ObjectType.MeshEdge : ObjectType.EdgeFilter;
    return (_filter == 0 || (_filter & wanted) != 0) && (_custom == null || _custom(o, o.Geometry, ci));
  }

  // Selects the objects, or their components, as a pick does; the program's selection commands use it too.
  internal static void Select(IEnumerable<(RhinoObject o, ComponentIndex ci)> picks)
  {
    foreach (var (o, ci) in picks)
      if (ci.ComponentIndexType == ComponentIndexType.InvalidType) o.Select(true);
      else o.SelectSubObject(ci, true, true);
  }

  // The objects and components an answer names, or null when it names something not there.
  internal static List<(RhinoObject o, ComponentIndex ci)> Parse(RhinoDoc doc, string answer)
  {
    var picks = new List<(RhinoObject, ComponentIndex)>();
    List<RhinoObject> named = null;
    bool parted = false;
    foreach (string token in answer.Split(new[] { ' ', ',', '\t' }, StringSplitOptions.RemoveEmptyEntries))
    {
      bool edge = token.StartsWith("e", StringComparison.OrdinalIgnoreCase);
      if (named != null && int.TryParse(edge ? token[1..] : token, out int index))
      {
        foreach (var o in named)
        {
          if (Part(o.Geometry, edge) is not { } part)
          {
            Console.WriteLine($"That object has no {(edge ? "edges" : "faces")}.");
            return null;
          }
          if (index < 0 || index >= part.Ids.Length)
          {
            Console.WriteLine($"That object has no {(edge ? "edge" : "face")} {index}.");
            return null;
          }
          picks.Add((o, new ComponentIndex(part.Kind, part.Ids[index])));
        }
        parted = true;
        continue;
      }
      if (named != null && !parted) picks.AddRange(named.Select(o => (o, Whole)));
      named = Guid.TryParse(token, out Guid id)
        ? new[] { doc.Objects.FindId(id) }.Where(o => o != null).ToList()
        : doc.Objects.Where(o => string.Equals(o.Attributes.Name, token, StringComparison.OrdinalIgnoreCase)).ToList();
      parted = false;
      if (named.Count == 0)
      {
        Console.WriteLine($"No object named {token}.");
        return null;
      }
    }
    if (named != null && !parted) picks.AddRange(named.Select(o => (o, Whole)));
    return picks;
  }

  // The kind of an object's faces or edges, and what each goes by in order: its position, or a SubD's ids.
  static (ComponentIndexType Kind, int[] Ids)? Part(GeometryBase geometry, bool edge) => geometry switch
  {
    Brep b => (edge ? ComponentIndexType.BrepEdge : ComponentIndexType.BrepFace, Count(edge ? b.Edges.Count : b.Faces.Count)),
    Extrusion x => (edge ? ComponentIndexType.ExtrusionWallEdge : ComponentIndexType.BrepFace, Count(edge ? x.ToBrep().Edges.Count : x.ToBrep().Faces.Count)),
    Mesh m => (edge ? ComponentIndexType.MeshTopologyEdge : ComponentIndexType.MeshFace, Count(edge ? m.TopologyEdges.Count : m.Faces.Count)),
    SubD s => (edge ? ComponentIndexType.SubdEdge : ComponentIndexType.SubdFace, (edge ? s.EdgeList : s.FaceList.Cast<SubDComponent>()).Select(c => (int)c.Id).ToArray()),
    _ => null,
  };
  static int[] Count(int n) => Enumerable.Range(0, n).ToArray();
}
