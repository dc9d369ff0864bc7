// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.DocObjects.Tables;

public sealed partial class ObjectTable : System.Collections.Generic.IEnumerable<Rhino.DocObjects.RhinoObject>
{
  public Guid Add(GeometryBase geometry, ObjectAttributes attributes) { throw new NotImplementedException(); }
  public Guid AddCurve(Curve curve) { throw new NotImplementedException(); }
  public Guid AddInstanceObject(int instanceDefinitionIndex, Transform instanceXform, ObjectAttributes attributes) { throw new NotImplementedException(); }
  public bool Delete(Guid objectId, bool quiet) { throw new NotImplementedException(); }
  public RhinoObject FindId(Guid id) { throw new NotImplementedException(); }
  public IEnumerable<RhinoObject> GetObjectList(ObjectEnumeratorSettings settings) { throw new NotImplementedException(); }
  public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips) { throw new NotImplementedException(); }
  public bool ModifyAttributes(RhinoObject obj, ObjectAttributes newAttributes, bool quiet) { throw new NotImplementedException(); }
  public int UnselectAll() { throw new NotImplementedException(); }
  public IEnumerator<Rhino.DocObjects.RhinoObject> GetEnumerator() { throw new NotImplementedException(); }
  System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
  public Guid Transform(RhinoObject obj, Transform xform, bool deleteOriginal) { throw new NotImplementedException(); }
  public bool ModifyTextureMapping(RhinoObject obj, int channel, TextureMapping mapping) { throw new NotImplementedException(); }
}
