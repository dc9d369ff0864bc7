// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Collections;

public partial class RhinoList<T> : System.Collections.Generic.IEnumerable<T>
{
  public void Reverse() { throw new NotImplementedException(); }
  public int Count { get => throw new NotImplementedException(); }
  public T this[int index] { get => throw new NotImplementedException(); }
  public IEnumerator<T> GetEnumerator() { throw new NotImplementedException(); }
  System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
