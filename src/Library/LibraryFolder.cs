using System.Collections.Generic;

namespace CrowdControl.Library;

/// <summary>One folder of the source library, with its subfolders and model files.</summary>
public sealed class LibraryFolder
{
  public List<LibraryFolder> Folders { get; } = new List<LibraryFolder>();

  public List<LibraryItem> Items { get; } = new List<LibraryItem>();

  public LibraryFolder(string path)
  {
    Path = path;
    // The trailing separator is trimmed first. Otherwise a path ending in a separator would give
    // an empty name.
    Name = System.IO.Path.GetFileName(path.TrimEnd(System.IO.Path.DirectorySeparatorChar));
  }

  public string Path { get; }

  public string Name { get; }

  /// <summary>The number of items in this folder and in all folders beneath it.</summary>
  public int TotalItemCount
  {
    get
    {
      var count = Items.Count;
      foreach (var folder in Folders)
      {
        // The count is recursive and is taken anew on every read. It is not cached.
        count += folder.TotalItemCount;
      }

      return count;
    }
  }

  public override string ToString() => Name;
}
