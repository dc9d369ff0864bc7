// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.DocObjects;

public partial class Layer : Rhino.DocObjects.ModelComponent
{
  public Layer() { }
  public Color Color { internal get; set; } = Color.Black;
  public bool IsDeleted { get; internal set; }
  public bool IsVisible { get; internal set; } = true;
}
