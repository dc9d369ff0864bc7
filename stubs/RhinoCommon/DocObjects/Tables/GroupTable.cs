// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.DocObjects.Tables;

public sealed partial class GroupTable
{
  public int Add() => Count++;
  internal int Count { get; set; }
}
