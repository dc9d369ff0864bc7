// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.DocObjects;

public partial class Layer : Rhino.DocObjects.ModelComponent
{
  public Layer() { }
  public Color Color { set => throw new NotImplementedException(); }
  public bool IsDeleted { get => throw new NotImplementedException(); }
  public bool IsVisible { get => throw new NotImplementedException(); }
}
