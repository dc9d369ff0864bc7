// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.DocObjects;

public partial class RhinoObject : Rhino.DocObjects.ModelComponent
{
  public int CreateMeshes(MeshType meshType, MeshingParameters parameters, bool ignoreCustomParameters) { throw new NotImplementedException(); }
  public Mesh[] GetMeshes(MeshType meshType) { throw new NotImplementedException(); }
  public ComponentIndex[] GetSelectedSubObjects() { throw new NotImplementedException(); }
  public int[] GetTextureChannels() { throw new NotImplementedException(); }
  public TextureMapping GetTextureMapping(int channel, out Transform objectTransform) { throw new NotImplementedException(); }
  public int Select(bool on) { throw new NotImplementedException(); }
  public ObjectAttributes Attributes { get => throw new NotImplementedException(); }
  public GeometryBase Geometry { get => throw new NotImplementedException(); }
  public bool IsInstanceDefinitionGeometry { get => throw new NotImplementedException(); }
  public ObjectType ObjectType { get => throw new NotImplementedException(); }
  public uint RuntimeSerialNumber { get => throw new NotImplementedException(); }
  public bool Visible { get => throw new NotImplementedException(); }
  public int SelectSubObject(ComponentIndex componentIndex, bool select, bool syncHighlight) { throw new NotImplementedException(); }
}
