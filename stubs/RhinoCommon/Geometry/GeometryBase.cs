// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Geometry;

public partial class GeometryBase : Rhino.Runtime.CommonObject
{
  public virtual GeometryBase Duplicate() => throw new NotSupportedException($"{GetType().Name} cannot be duplicated.");
  public virtual BoundingBox GetBoundingBox(Transform xform)
  {
    var copy = Duplicate();
    return copy.Transform(xform) ? copy.ComputeBoundingBox() : BoundingBox.Empty;
  }
  public BoundingBox GetBoundingBox(bool accurate) => ComputeBoundingBox();
  public bool Transform(Transform xform)
  {
    var done = ApplyTransform(xform);
    Changed();
    return done;
  }
  // What each geometry class overrides: its box, its own transform in place, and its validity.
  // GetBoundingBox, Transform and IsValid work through these.
  internal virtual BoundingBox ComputeBoundingBox() => throw new NotSupportedException($"{GetType().Name} has no bounding box.");
  internal virtual bool ApplyTransform(Transform xform) => false;
  // Called after the geometry changed in place, to drop what it cached.
  internal virtual void Changed() { }
}
