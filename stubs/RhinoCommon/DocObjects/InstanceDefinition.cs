// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.DocObjects;

public sealed partial class InstanceDefinition : Rhino.DocObjects.ModelComponent
{
  public Bitmap CreatePreviewBitmap(DefinedViewportProjection definedViewportProjection, DisplayMode displayMode, Size bitmapSize) { throw new NotImplementedException(); }
  public RhinoObject[] GetObjects() { throw new NotImplementedException(); }
  public InstanceObject[] GetReferences(int wheretoLook) { throw new NotImplementedException(); }
  public string Description { get => throw new NotImplementedException(); }
}
