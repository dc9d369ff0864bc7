// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino;

public sealed partial class RhinoDoc
{
  public uint BeginUndoRecord(string description) { throw new NotImplementedException(); }
  public static RhinoDoc CreateHeadless(string file3dmTemplatePath) { throw new NotImplementedException(); }
  public bool EndUndoRecord(uint undoRecordSerialNumber) { throw new NotImplementedException(); }
  public string GetUnitSystemName(bool modelUnits, bool capitalize, bool singular, bool abbreviate) { throw new NotImplementedException(); }
  public static RhinoDoc ActiveDoc { get => throw new NotImplementedException(); }
  public GroupTable Groups { get => throw new NotImplementedException(); }
  public InstanceDefinitionTable InstanceDefinitions { get => throw new NotImplementedException(); }
  public bool IsHeadless { get => throw new NotImplementedException(); }
  public LayerTable Layers { get => throw new NotImplementedException(); }
  public double ModelAbsoluteTolerance { get => throw new NotImplementedException(); }
  public UnitSystem ModelUnitSystem { get => throw new NotImplementedException(); }
  public bool Modified { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
  public ObjectTable Objects { get => throw new NotImplementedException(); }
  public bool RedoActive { get => throw new NotImplementedException(); }
  public uint RuntimeSerialNumber { get => throw new NotImplementedException(); }
  public StringTable Strings { get => throw new NotImplementedException(); }
  public bool UndoActive { get => throw new NotImplementedException(); }
  public ViewTable Views { get => throw new NotImplementedException(); }
  public static event System.EventHandler<Rhino.DocObjects.RhinoObjectEventArgs> AddRhinoObject;
  public static event System.EventHandler<Rhino.DocObjects.RhinoAfterTransformObjectsEventArgs> AfterTransformObjects;
  public static event System.EventHandler<Rhino.DocObjects.RhinoTransformObjectsEventArgs> BeforeTransformObjects;
  public static event System.EventHandler<Rhino.DocumentOpenEventArgs> BeginOpenDocument;
  public static event System.EventHandler<Rhino.DocObjects.RhinoObjectEventArgs> DeleteRhinoObject;
  public static event System.EventHandler<Rhino.DocObjects.RhinoDeselectAllObjectsEventArgs> DeselectAllObjects;
  public static event System.EventHandler<Rhino.DocObjects.RhinoObjectSelectionEventArgs> DeselectObjects;
  public static event System.EventHandler<Rhino.DocumentOpenEventArgs> EndOpenDocument;
  public static event System.EventHandler<Rhino.DocObjects.Tables.InstanceDefinitionTableEventArgs> InstanceDefinitionTableEvent;
  public static event System.EventHandler<Rhino.DocObjects.RhinoReplaceObjectEventArgs> ReplaceRhinoObject;
  public static event System.EventHandler<Rhino.DocObjects.RhinoObjectSelectionEventArgs> SelectObjects;
  public static event System.EventHandler<Rhino.RhinoDoc.TextureMappingEventArgs> TextureMappingEvent;
  public static event System.EventHandler<Rhino.DocObjects.RhinoObjectEventArgs> UndeleteRhinoObject;

  public class TextureMappingEventArgs : System.EventArgs
  {
    public RhinoDoc Document { get => throw new NotImplementedException(); }
  }
  // Host side: the program opens, saves and edits the document through these.
  internal static RhinoDoc New() { throw new NotImplementedException(); }
  internal static RhinoDoc OpenFile(string path) { throw new NotImplementedException(); }
  public bool SaveAs(string path) { throw new NotImplementedException(); }
  public bool Undo() { throw new NotImplementedException(); }
  public bool Redo() { throw new NotImplementedException(); }
}
