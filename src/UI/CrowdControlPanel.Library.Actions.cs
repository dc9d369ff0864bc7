/*
 * Library commands behind the panel's buttons and the tree's context menu: adding the Rhino
 * selection, creating, renaming, moving and deleting folders and objects, choosing the library
 * folder, and selecting an object by key. Each action asks for input, calls LibraryManager and
 * reports its error on failure. On success it reloads the tree and selects the affected path, so
 * the result is in view.
 */
using System;
using System.IO;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using CrowdControl.Library;

namespace CrowdControl.UI
{
  public partial class CrowdControlPanel
  {
    // --- Library actions ------------------------------------------------------

    void OnAddSelection()
    {
      var doc = Doc;
      if (doc == null) { SetStatus("No active document."); return; }

      var selected = doc.Objects.GetSelectedObjects(false, false);
      // Only whether at least one object is selected is checked; the enumeration goes no further.
      if (!selected.GetEnumerator().MoveNext())
      {
        SetStatus("Select one or more objects in Rhino first.");
        return;
      }

      var lib = Lib;
      if (lib == null) { SetStatus("Library is unavailable."); return; }

      if (!Rhino.UI.Dialogs.ShowEditBox("Add to library",
        "Name for the new library object:", "MyObject", false, out var name)) return;

      // Into the folder the tree is showing.
      var added = lib.AddSelection(doc, name, out var error, SelectedFolderPath);
      // A null result means the library refused, and its error text is shown.
      if (added == null) { SetStatus("Could not add: " + error); return; }

      ReloadLibrary();
      SelectPath(added.FilePath);
      SetStatus("Added '" + added.Name + "' to the library.");
    }

    void OnNewFolder()
    {
      var lib = Lib;
      if (lib == null) return;

      // New folders go inside the selected folder or the selected object's folder, and into the
      // root if neither can be found.
      var parent = SelectedFolderPath ?? lib.Folder;
      if (!Rhino.UI.Dialogs.ShowEditBox("New sub-folder",
        "Folder name (inside " + Path.GetFileName(parent) + "):", "Group", false, out var name)) return;

      var made = lib.CreateFolder(parent, name, out var error);
      if (made == null) { SetStatus("Could not create folder: " + error); return; }

      // The parent and the new folder are both marked expanded, so the new folder is visible after
      // the reload.
      _expandedFolders.Add(parent);
      _expandedFolders.Add(made);
      ReloadLibrary();
      SelectPath(made);
      SetStatus("Created folder '" + Path.GetFileName(made) + "'.");
    }

    // Works on whichever is selected: the object itself, or a sub-folder.
    void OnRenameSelected()
    {
      var node = SelectedNode;
      if (node == null) { SetStatus("Select an object or folder to rename first."); return; }

      var lib = Lib;
      if (lib == null) return;

      if (node.IsFolder)
      {
        var current = Path.GetFileName(node.FolderPath);
        if (!Rhino.UI.Dialogs.ShowEditBox("Rename folder", "New folder name:", current, false, out var name)) return;

        var moved = lib.RenameFolder(node.FolderPath, name, out var error);
        if (moved == null) { SetStatus("Could not rename folder: " + error); return; }

        // The renamed folder opens expanded after the reload.
        _expandedFolders.Add(moved);
        ReloadLibrary();
        SelectPath(moved);
        SetStatus("Renamed folder to '" + Path.GetFileName(moved) + "'.");
        return;
      }

      var item = node.Item;
      if (!Rhino.UI.Dialogs.ShowEditBox("Rename library object", "New name:", item.Name, false, out var itemName)) return;

      var renamed = lib.Rename(item, itemName, out var itemError);
      if (renamed == null) { SetStatus("Could not rename: " + itemError); return; }

      ReloadLibrary();
      SelectPath(renamed.FilePath);
      SetStatus("Renamed to '" + renamed.Name + "'.");
    }

    void OnMoveToFolder()
    {
      var item = SelectedItem;
      if (item == null) { SetStatus("Select an object to move first."); return; }

      var lib = Lib;
      if (lib == null) return;

      // The root comes first, then every sub-folder depth-first; the labels line up with it by
      // index, so the list box's selected index picks the destination.
      var destinations = new System.Collections.Generic.List<string> { lib.Folder };
      CollectFolders(lib.BuildTree(), destinations);
      var labels = destinations.Select(f => RelativeLabel(lib.Folder, f)).ToArray();

      using var pick = new Dialog<bool>
      {
        Title = "Move to folder",
        Padding = new Padding(10),
        Resizable = false,
      };
      var list = new ListBox { Height = 160, Width = 260 };
      foreach (var label in labels) list.Items.Add(label);
      list.SelectedIndex = 0;

      var ok = new Button { Text = "Move" };
      var cancel = new Button { Text = "Cancel" };
      ok.Click += (s, e) => pick.Close(true);
      cancel.Click += (s, e) => pick.Close(false);
      pick.DefaultButton = ok;
      pick.AbortButton = cancel;

      pick.Content = new StackLayout
      {
        Spacing = 6,
        Items =
        {
          new Label { Text = "Move '" + item.Name + "' to:" },
          list,
          new StackLayout
          {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Items = { ok, cancel },
          },
        },
      };

      if (!pick.ShowModal(this)) return;
      var picked = list.SelectedIndex;
      // Guards against a list with nothing selected (-1).
      if (picked < 0 || picked >= destinations.Count) return;

      var moved = lib.MoveItem(item, destinations[picked], out var error);
      if (moved == null) { SetStatus("Could not move: " + error); return; }

      _expandedFolders.Add(destinations[picked]);
      ReloadLibrary();
      SelectPath(moved.FilePath);
      SetStatus($"Moved '{moved.Name}' to {RelativeLabel(lib.Folder, destinations[picked])}.");
    }

    static void CollectFolders(LibraryFolder folder, System.Collections.Generic.List<string> into)
    {
      // Depth-first, each folder before its children.
      foreach (var sub in folder.Folders)
      {
        into.Add(sub.Path);
        CollectFolders(sub, into);
      }
    }

    // Paths shown relative to the library root; the root itself by a name of its own.
    static string RelativeLabel(string root, string path)
    {
      if (string.Equals(root, path, StringComparison.OrdinalIgnoreCase)) return "(library root)";
      // Cuts the root and the separator after it, so root /lib and path /lib/chairs/old give
      // chairs/old. The case-insensitive test covers only an exact match with the root.
      var rel = path.Substring(Math.Min(root.Length + 1, path.Length));
      return rel.Length > 0 ? rel : "(library root)";
    }

    // Deleting a folder takes everything inside it with it, so that is said rather than implied.
    void OnDeleteSelected()
    {
      var node = SelectedNode;
      if (node == null) { SetStatus("Select an object or folder to delete first."); return; }

      var lib = Lib;
      if (lib == null) return;

      if (node.IsFolder)
      {
        // The count includes objects in nested sub-folders.
        int contents = CountItemsUnder(node);
        var message = contents > 0
          ? $"Delete folder '{Path.GetFileName(node.FolderPath)}' and the {contents} object(s) inside it?"
          : $"Delete empty folder '{Path.GetFileName(node.FolderPath)}'?";

        if (MessageBox.Show(this, message, "Delete folder",
              MessageBoxButtons.YesNo, MessageBoxType.Warning, MessageBoxDefaultButton.Default)
            != DialogResult.Yes) return;

        if (!lib.DeleteFolder(node.FolderPath, out var folderError))
        {
          SetStatus("Could not delete folder: " + folderError);
          return;
        }
        ReloadLibrary();
        SetStatus("Folder deleted.");
        return;
      }

      var item = node.Item;
      if (MessageBox.Show(this,
        $"Delete '{item.Name}' from the library?\nThis permanently removes {Path.GetFileName(item.FilePath)}.",
        "Delete library object", MessageBoxButtons.YesNo, MessageBoxType.Warning, MessageBoxDefaultButton.Default)
          != DialogResult.Yes) return;

      if (!lib.Delete(item, out var error)) { SetStatus("Could not delete: " + error); return; }

      ReloadLibrary();
      SetStatus("Deleted '" + item.Name + "'.");
    }

    static int CountItemsUnder(LibNode node)
    {
      // Counts object nodes recursively; folders themselves are not counted.
      int count = 0;
      foreach (var raw in node.Children)
        if (raw is LibNode child)
        {
          if (child.IsFolder) count += CountItemsUnder(child);
          else count++;
        }
      return count;
    }

    void OnChooseFolder()
    {
      var lib = Lib;
      if (lib == null) return;

      using (var dlg = new SelectFolderDialog { Title = "Choose library folder" })
      {
        // The dialog opens at the current folder only if it still exists.
        if (Directory.Exists(lib.Folder)) dlg.Directory = lib.Folder;
        if (dlg.ShowDialog(this) != DialogResult.Ok) return;

        // A folder the library refuses leaves everything as it was.
        if (!lib.SetFolder(dlg.Directory, out var error)) { SetStatus("Could not use folder: " + error); return; }
      }

      ThumbnailRenderer.Clear();  // the new folder's thumbnails are not the old one's
      ReloadLibrary();
      SetStatus("Library folder changed.");
    }

    void SelectByKey(string key)
    {
      // Matching ignores case for the key and for the fallback name; if neither finds an object,
      // the selection is left as it is.
      if (string.IsNullOrEmpty(key)) return;
      var item = _libraryItems.FirstOrDefault(i => string.Equals(i.Key, key, StringComparison.OrdinalIgnoreCase));

      // No object under that key: fall back to the display name the key carries.
      if (item == null)
      {
        var name = LibraryManager.NameFromKey(key);
        item = _libraryItems.FirstOrDefault(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase));
      }

      if (item != null) SelectPath(item.FilePath);
    }
  }
}
