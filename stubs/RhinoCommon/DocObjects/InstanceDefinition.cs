// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.DocObjects;

public sealed partial class InstanceDefinition : Rhino.DocObjects.ModelComponent
{
  internal RhinoDoc Doc;
  internal RhinoObject[] Objects = Array.Empty<RhinoObject>();
  internal bool IsDeleted;

  internal InstanceDefinition(string name, string description) { Name = name; Description = description; }
  // The previews are not rendered: a blank bitmap of the asked size.
  public Bitmap CreatePreviewBitmap(DefinedViewportProjection definedViewportProjection, DisplayMode displayMode, Size bitmapSize) =>
    new(Math.Max(1, bitmapSize.Width), Math.Max(1, bitmapSize.Height));
  public RhinoObject[] GetObjects() => (RhinoObject[])Objects.Clone();
  // Instances only reach a definition from the document's top level here: nothing nests.
  public InstanceObject[] GetReferences(int wheretoLook) =>
    Doc?.Objects.OfType<InstanceObject>().Where(o => o.InstanceDefinition == this).ToArray() ?? Array.Empty<InstanceObject>();
  public string Description { get; internal set; }
  // The pieces, each a copy owned by this definition.
  internal void SetObjects(IEnumerable<GeometryBase> geometry, IEnumerable<ObjectAttributes> attributes, Transform shift)
  {
    var attrs = attributes?.ToList() ?? new List<ObjectAttributes>();
    Objects = geometry.Where(g => g != null).Select((g, i) =>
    {
      var copy = g.Duplicate();
      copy.Transform(shift);
      return new RhinoObject(copy, (i < attrs.Count ? attrs[i]?.Duplicate() : null) ?? new ObjectAttributes()) { Doc = Doc, Owner = this };
    }).ToArray();
  }
}
