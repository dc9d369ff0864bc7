// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.DocObjects.Tables;

public sealed partial class LayerTable
{
  readonly RhinoDoc _doc;
  readonly List<Layer> _layers = new();

  internal LayerTable(RhinoDoc doc)
  {
    _doc = doc;
    Append(new Layer { Name = "Default" });
  }
  public int Add(Layer layer)
  {
    if (string.IsNullOrWhiteSpace(layer?.Name) || FindByFullPath(layer.Name, -1) >= 0) return -1;
    // Only the name, colour and visibility go into the new layer here; the CAD program's table
    // keeps the layer's other settings too, such as its parent.
    var added = Append(new Layer { Name = layer.Name, Color = layer.Color, IsVisible = layer.IsVisible });
    _doc.Record(() => added.IsDeleted = true, () => added.IsDeleted = false);
    return added.Index;
  }
  internal Layer Append(Layer layer)
  {
    layer.Index = _layers.Count;
    _layers.Add(layer);
    return layer;
  }
  internal void Load(IEnumerable<Layer> layers)
  {
    _layers.Clear();
    foreach (var l in layers) Append(l);
  }
  // Layers do not nest here, so a full path is a layer's name.
  public int FindByFullPath(string layerPath, int notFoundReturnValue) =>
    _layers.FirstOrDefault(l => !l.IsDeleted && string.Equals(l.Name, layerPath, StringComparison.OrdinalIgnoreCase))?.Index ?? notFoundReturnValue;
  public int Count => _layers.Count;
  public int CurrentLayerIndex { get; internal set; }
  public Layer this[int index] => index >= 0 && index < _layers.Count ? _layers[index] : null;
  internal bool Exists(int index) => this[index] is { IsDeleted: false };
  internal bool Shows(int index) => this[index] is { IsDeleted: false, IsVisible: true };
}
