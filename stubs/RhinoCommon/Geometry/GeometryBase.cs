// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

public partial class GeometryBase : Rhino.Runtime.CommonObject
{
  public virtual GeometryBase Duplicate() { throw new NotImplementedException(); }
  public virtual BoundingBox GetBoundingBox(Transform xform) { throw new NotImplementedException(); }
  public BoundingBox GetBoundingBox(bool accurate) { throw new NotImplementedException(); }
  public bool Transform(Transform xform) { throw new NotImplementedException(); }
  // What each geometry class overrides: its box, its own transform in place, and its validity.
  // GetBoundingBox, Transform and IsValid work through these.
  internal virtual BoundingBox ComputeBoundingBox() { throw new NotImplementedException(); }
  internal virtual bool ApplyTransform(Transform xform) { throw new NotImplementedException(); }
}
