// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Collections;

public partial class RhinoList<T> : IList<T>
{
  readonly List<T> items;
  public RhinoList(IEnumerable<T> collection) => items = new List<T>(collection ?? Array.Empty<T>());
  public int Count => items.Count;
  public T this[int index] { get => items[index]; set => items[index] = value; }
  bool ICollection<T>.IsReadOnly => false;
  public void Add(T item) => items.Add(item);
  public void Insert(int index, T item) => items.Insert(index, item);
  public void RemoveAt(int index) => items.RemoveAt(index);
  public bool Remove(T item) => items.Remove(item);
  public void Clear() => items.Clear();
  public void Reverse() => items.Reverse();
  public int IndexOf(T item) => items.IndexOf(item);
  public bool Contains(T item) => items.Contains(item);
  public void CopyTo(T[] array, int arrayIndex) => items.CopyTo(array, arrayIndex);
  public T[] ToArray() => items.ToArray();
  public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
  System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
