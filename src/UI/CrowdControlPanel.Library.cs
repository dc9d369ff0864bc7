/*
 * Builds and navigates the library tree. ReloadLibrary records which folders are expanded and what
 * was selected, rebuilds the nodes from LibraryManager, and restores the selection by path,
 * falling back to the first object. _libraryItems is refilled as object nodes are made, and key
 * lookups search it. Every node is a LibNode standing for an object or a folder, and paths are
 * compared ignoring case.
 */
using System;
using System.IO;
using Eto.Forms;
using CrowdControl.Library;

namespace CrowdControl.UI
{
  public partial class CrowdControlPanel
  {
    // --- The library tree -------------------------------------------------------

    void ReloadLibrary()
    {
      // Expansion is the user's: the tree remembers what it was told.
      var keepPath = SelectedItem?.FilePath ?? SelectedFolderPath;
      // Expansion is read from the tree about to be replaced, before the data store changes.
      CollectExpanded(_tree.DataStore as TreeGridItemCollection);

      _libraryItems.Clear();
      var root = new TreeGridItemCollection();
      var lib = Lib;
      if (lib != null)
      {
        // An error is reported in the status, and whatever nodes were built before it are still
        // shown.
        try
        {
          lib.EnsureSeeded();
          var tree = lib.BuildTree();

          // Named folders first, then the top-level objects.
          foreach (var folder in tree.Folders) root.Add(BuildNode(folder));
          foreach (var item in tree.Items) root.Add(MakeItemNode(item));

          // The label keeps the last 44 characters of the path; the tooltip holds the whole path.
          _folderLabel.Text = Ellipsize(lib.Folder, 44);
          _folderLabel.ToolTip = lib.Folder;
        }
        catch (Exception ex)
        {
          SetStatus("Library error: " + ex.Message);
        }
      }
      _tree.DataStore = root;

      // The previous path is selected again if it is still there, otherwise the first object
      // anywhere in the tree.
      if (!SelectPath(keepPath)) SelectFirstItem();
      RefreshThumbnails();
      UpdateEnabled();
    }

    void RefreshThumbnails()
    {
      // Resets the preview's unit retries, which OnIdle counts up to 10.
      _unitRetries = 0;
      try { _preview.Item = SelectedItem; }
      catch (Exception ex) { SetStatus("Preview error: " + ex.Message); }
    }

    void OnTreeSelectionChanged()
    {
      UpdateEnabled();
      RefreshThumbnails();
    }

    // A tree node stands either for an object or for a folder.
    sealed class LibNode : TreeGridItem
    {
      public LibraryItem Item;                 // non-null ⇒ this node stands for an object
      public string FolderPath;                // non-null ⇒ this node stands for a folder
      public LibNode(string text) : base(text) { }
      public bool IsFolder => Item == null;
    }

    LibNode BuildNode(LibraryFolder folder)
    {
      // The caption shows the folder's TotalItemCount in brackets.
      var node = new LibNode($"{folder.Name}  ({folder.TotalItemCount})")
      {
        FolderPath = folder.Path,
        Expanded = _expandedFolders.Contains(folder.Path),
      };
      foreach (var sub in folder.Folders) node.Children.Add(BuildNode(sub));
      foreach (var item in folder.Items) node.Children.Add(MakeItemNode(item));
      return node;
    }

    LibNode MakeItemNode(LibraryItem item)
    {
      // Every object node is registered here, so _libraryItems lists exactly the objects in the
      // current tree.
      _libraryItems.Add(item);
      return new LibNode(item.Name) { Item = item };
    }

    void CollectExpanded(TreeGridItemCollection items)
    {
      // Updates _expandedFolders from the live nodes, removing folders the user collapsed; folders
      // no longer in the tree keep their entry.
      if (items == null) return;
      foreach (var raw in items)
      {
        if (raw is not LibNode node) continue;
        if (node.IsFolder && node.FolderPath != null)
        {
          if (node.Expanded) _expandedFolders.Add(node.FolderPath);
          else _expandedFolders.Remove(node.FolderPath);
        }
        CollectExpanded(node.Children);
      }
    }

    LibNode SelectedNode => _tree.SelectedItem as LibNode;
    LibraryItem SelectedItem => SelectedNode?.Item;

    // The folder a new object would go into, given whatever is selected: the object's
    // own folder, a selected folder, or the library root.
    string SelectedFolderPath
    {
      get
      {
        var n = SelectedNode;
        if (n == null) return Lib?.Folder;
        if (n.IsFolder) return n.FolderPath;
        return Path.GetDirectoryName(n.Item.FilePath);
      }
    }

    // Expands and selects the object or folder at `path`, if it is still in the tree.
    bool SelectPath(string path)
    {
      // False when the path is empty or not in the tree, which lets callers fall back to the first
      // object.
      if (string.IsNullOrEmpty(path)) return false;
      var node = FindNode(_tree.DataStore as TreeGridItemCollection, path);
      if (node == null) return false;
      ExpandTo(node);
      _tree.SelectedItem = node;
      return true;
    }

    static LibNode FindNode(TreeGridItemCollection items, string path)
    {
      // Depth-first, first match wins; a folder is compared by its folder path and an object by
      // its file path.
      if (items == null) return null;
      foreach (var raw in items)
      {
        if (raw is not LibNode node) continue;
        var match = node.IsFolder ? node.FolderPath : node.Item.FilePath;
        if (string.Equals(match, path, StringComparison.OrdinalIgnoreCase)) return node;
        var found = FindNode(node.Children, path);
        if (found != null) return found;
      }
      return null;
    }

    static void ExpandTo(ITreeGridItem node)
    {
      // Expands every ancestor, not the node itself.
      for (var p = node?.Parent; p != null; p = p.Parent) p.Expanded = true;
    }

    void SelectFirstItem()
    {
      // With no object in the tree, the selection is left as it is.
      var node = FirstItemNode(_tree.DataStore as TreeGridItemCollection);
      if (node != null) { ExpandTo(node); _tree.SelectedItem = node; }
    }

    LibNode FirstItemNode(TreeGridItemCollection items)
    {
      // Depth-first in tree order, so an object inside the first folder comes before a top-level
      // object.
      if (items == null) return null;
      foreach (var raw in items)
      {
        if (raw is not LibNode node) continue;
        if (!node.IsFolder) return node;
        var found = FirstItemNode(node.Children);
        if (found != null) return found;
      }
      return null;
    }
  }
}
