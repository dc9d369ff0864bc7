// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.DocObjects;

public abstract partial class ModelComponent : Rhino.Runtime.CommonObject
{
  public virtual Guid Id { get; internal set; } = Guid.NewGuid();
  public virtual int Index { get; internal set; } = -1;
  public virtual string Name { get; set; }
}
