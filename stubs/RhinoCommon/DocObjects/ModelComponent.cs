// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.DocObjects;

public abstract partial class ModelComponent : Rhino.Runtime.CommonObject
{
  public virtual Guid Id { get => throw new NotImplementedException(); }
  public virtual int Index { get => throw new NotImplementedException(); }
  public virtual string Name { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
}
