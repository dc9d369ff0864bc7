// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.DocObjects.Tables;

public sealed partial class LayerTable
{
  public int Add(Layer layer) { throw new NotImplementedException(); }
  public int FindByFullPath(string layerPath, int notFoundReturnValue) { throw new NotImplementedException(); }
  public int Count { get => throw new NotImplementedException(); }
  public int CurrentLayerIndex { get => throw new NotImplementedException(); }
  public Layer this[int index] { get => throw new NotImplementedException(); }
}
