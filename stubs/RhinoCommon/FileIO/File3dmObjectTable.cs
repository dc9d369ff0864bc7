// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.FileIO;

public partial class File3dmObjectTable : System.Collections.Generic.IEnumerable<Rhino.FileIO.File3dmObject>
{
  internal readonly List<File3dmObject> Items = new();

  // A block instance is stored as the pieces of its block, placed: the file keeps no blocks of its
  // own for it. The id returned is the first piece's.
  public Guid Add(GeometryBase item, ObjectAttributes attributes)
  {
    if (item is InstanceReferenceGeometry reference)
      return reference.Definition.GetObjects().Select(piece =>
      {
        var placed = piece.Geometry.Duplicate();
        placed.Transform(reference.Xform);
        return Add(placed, attributes);
      }).ToList().FirstOrDefault();
    if (item == null) return Guid.Empty;
    var added = new File3dmObject(item.Duplicate(), attributes?.Duplicate() ?? new ObjectAttributes(), Guid.NewGuid());
    Items.Add(added);
    return added.Id;
  }
  public Guid AddBrep(Brep brep) => Add(brep, null);
  public Guid AddCurve(Curve curve) => Add(curve, null);
  public Guid AddSubD(SubD subd) => Add(subd, null);
  public int Count => Items.Count;
  public IEnumerator<Rhino.FileIO.File3dmObject> GetEnumerator() => Items.GetEnumerator();
  System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
