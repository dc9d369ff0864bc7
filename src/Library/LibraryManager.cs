using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rhino;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.PlugIns;

namespace CrowdControl.Library
{
    /// <summary>
    /// A folder of plain single-object <c>.3dm</c> files that serves as the object library.
    /// Nested folders group items; an item's key is its path below the library root with
    /// <c>::</c> between the folders.
    /// </summary>
    public sealed class LibraryManager
    {
        /// <summary>
        /// Settings key under which a custom library folder is stored; when it is absent or blank,
        /// DefaultFolder is used.
        /// </summary>
        private const string FolderSettingKey = "LibraryFolder";

        /// <summary>Separator used in a library item's logical path — both as shown and as its id.</summary>
        public const string KeySeparator = "::";

        /// <summary>
        /// Null is allowed: settings are then never read or written, and Folder always resolves to
        /// DefaultFolder.
        /// </summary>
        private readonly PlugIn _plugin;

        /// <summary>Hidden marker written once the folder has been seeded or adopted, so seeding
        /// runs only once.</summary>
        private const string SeedStamp = ".crowdcontrol-library";

        public LibraryManager(PlugIn plugin) => _plugin = plugin;

        /// <summary>
        /// Where the library lives unless the user picks another folder: under the user's
        /// roaming application data.
        /// </summary>
        public static string DefaultFolder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "McNeel", "Rhinoceros", "CrowdControl", "Library");

        /// <summary>The folder library items are read from and written to.</summary>
        public string Folder
        {
            // Settings are read on every access, so a folder saved by SetFolder takes effect
            // immediately without keeping a copy here.
            get
            {
                string custom = null;
                // A failure reading settings is swallowed so this property always yields a usable
                // path.
                try { _plugin?.Settings.TryGetString(FolderSettingKey, out custom); } catch { }
                return !string.IsNullOrWhiteSpace(custom) ? custom : DefaultFolder;
            }
        }

        /// <summary>Switch the library to a custom folder (creating it if needed).</summary>
        public bool SetFolder(string folder, out string error)
        {
            error = null;
            if (string.IsNullOrWhiteSpace(folder)) { error = "No folder specified."; return false; }
            try
            {
                // The setting is saved only after the folder exists, so a folder that cannot be
                // created is never stored.
                Directory.CreateDirectory(folder);
                _plugin?.Settings.SetString(FolderSettingKey, folder);
                // This must come after SetString, because EnsureSeeded reads Folder and would
                // otherwise seed the previous library.
                EnsureSeeded();
                return true;
            }
            catch (Exception ex) { error = ex.Message; return false; }
        }

        /// <summary>
        /// Writes the starter objects into an empty library folder the first time it is used.
        /// A folder that already holds items is adopted as it is. Either way a hidden stamp
        /// marks the folder so this runs only once.
        /// </summary>
        public void EnsureSeeded()
        {
            string root = Folder;
            Directory.CreateDirectory(root);
            string stamp = Path.Combine(root, SeedStamp);
            // Once the stamp exists nothing is written again, even if the folder has since been
            // emptied.
            if (File.Exists(stamp)) return;

            // Any .3dm file at any depth counts as existing content, and an adopted folder never
            // receives the starter objects.
            bool adopted = Directory.EnumerateFiles(root, "*.3dm", SearchOption.AllDirectories).Any();
            if (!adopted)
                DefaultLibrary.Seed(root);

            // If the stamp cannot be written, the next call finds files already present and adopts
            // the folder, so the starter objects are not written twice.
            try { File.WriteAllText(stamp, adopted ? "Adopted by Crowd Control. Nothing here was written by the plug-in." : "Seeded by Crowd Control. Delete this file to have the starter objects written again."); File.SetAttributes(stamp, FileAttributes.Hidden); } catch { }
        }

        /// <summary>List the items directly inside a folder (the library root by default).</summary>
        public List<LibraryItem> ListItems(string folder = null)
        {
            folder = folder ?? Folder;
            if (!Directory.Exists(folder)) return new List<LibraryItem>();

            // Only the top level of the folder is listed, ordered by file name without regard to
            // case.
            return Directory.EnumerateFiles(folder, "*.3dm")
                .OrderBy(p => Path.GetFileName(p), StringComparer.OrdinalIgnoreCase)
                .Select(Make)
                .ToList();
        }

        /// <summary>Every item under the library folder at any depth (multiple libraries can live as subfolders).</summary>
        public List<LibraryItem> ListAllItems()
        {
            var folder = Folder;
            if (!Directory.Exists(folder)) return new List<LibraryItem>();
            // Ordering by full path keeps each folder's items together and fixes which duplicate
            // name Find returns first.
            return Directory.EnumerateFiles(folder, "*.3dm", SearchOption.AllDirectories)
                .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
                .Select(Make)
                .ToList();
        }

        /// <summary>
        /// The library's subfolder tree for the browser. It reflects the real folders on disk, so
        /// empty folders show too — ListItems() can only see them through the files inside.
        /// </summary>
        public LibraryFolder BuildTree()
        {
            var root = Folder;
            Directory.CreateDirectory(root);
            return BuildFolder(root);
        }

        /// <summary>
        /// This recurses through every visible subfolder, so each node holds its own subfolders
        /// followed by its own items.
        /// </summary>
        private LibraryFolder BuildFolder(string path)
        {
            var node = new LibraryFolder(path);

            // Hidden folders (.git and the like) are not content.
            try
            {
                // If enumerating subfolders fails, the node keeps no subfolders but still lists
                // its items below.
                foreach (var dir in Directory.EnumerateDirectories(path)
                                             .Where(p => !Path.GetFileName(p).StartsWith("."))
                                             .OrderBy(p => Path.GetFileName(p), StringComparer.OrdinalIgnoreCase))
                {
                    node.Folders.Add(BuildFolder(dir));
                }
            }
            catch { }

            // Items are added after the subfolders, so the browser shows folders first.
            node.Items.AddRange(ListItems(path));
            return node;
        }

        /// <summary>
        /// With the same name in several folders, this returns the one whose full path sorts first.
        /// </summary>
        public LibraryItem Find(string name)
            => ListAllItems().FirstOrDefault(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase));

        // --------------------------------------------------------------------------
        // Keys
        //
        // An item is identified by its path relative to the library root, with ::
        // where the folders are — "Site Items::Bins::Bin 01". So two bins in two
        // folders, both called "Bin", are two different items.
        //
        // A key with no folder part is looked up by name anywhere in the library.
        // --------------------------------------------------------------------------

        /// <summary>
        /// The key an item path in the library goes by: its path relative to the library root,
        /// using <c>::</c> where the folders are. Falls back to the bare name for a path
        /// outside the library.
        /// </summary>
        public string KeyFor(string path)
        {
            try
            {
                // Both paths are normalised and stripped of a trailing separator, so "C:\Lib\" and
                // "C:\Lib" compare equal.
                string root = System.IO.Path.GetFullPath(Folder).TrimEnd(System.IO.Path.DirectorySeparatorChar);
                string full = System.IO.Path.GetFullPath(path);
                string name = System.IO.Path.GetFileNameWithoutExtension(full);
                string dir  = (System.IO.Path.GetDirectoryName(full) ?? root)
                    .TrimEnd(System.IO.Path.DirectorySeparatorChar);

                // An item sitting directly in the root is keyed by its bare name.
                if (string.Equals(dir, root, StringComparison.OrdinalIgnoreCase)) return name;
                // Appending the separator stops a sibling such as "C:\Lib2" from passing as lying
                // inside "C:\Lib".
                if (!dir.StartsWith(root + System.IO.Path.DirectorySeparatorChar,
                                    StringComparison.OrdinalIgnoreCase))
                    return name;

                // With root "C:\Lib" and file "C:\Lib\Site Items\Bins\Bin 01.3dm", the key is
                // "Site Items::Bins::Bin 01".
                string relDir = dir.Substring(root.Length + 1)
                                   .Replace(System.IO.Path.DirectorySeparatorChar.ToString(), KeySeparator);
                return relDir + KeySeparator + name;
            }
            catch { return System.IO.Path.GetFileNameWithoutExtension(path); }
        }

        /// <summary>
        /// Resolve a key to an item. The key may be a full <c>Folder::Name</c> path, or a
        /// bare name — when no file matches the path, the key's last part is looked up as a
        /// name anywhere in the library.
        /// </summary>
        public LibraryItem FindByKey(string key)
        {
            // A null, empty or blank key resolves to no item.
            if (string.IsNullOrWhiteSpace(key)) return null;

            try
            {
                // This reverses KeyFor: "Bins::Bin 01" becomes "Bins\Bin 01" below the library
                // root.
                string rel  = key.Replace(KeySeparator,
                                          System.IO.Path.DirectorySeparatorChar.ToString());
                string path = System.IO.Path.Combine(Folder, rel + ".3dm");
                // An exact path match wins over a name search.
                if (System.IO.File.Exists(path)) return Make(path);
            }
            catch { }

            // Just the base name, anywhere.
            return Find(NameFromKey(key));
        }

        /// <summary>The base name a key ends in.</summary>
        public static string NameFromKey(string key)
        {
            if (string.IsNullOrEmpty(key)) return key;
            // The search is ordinal and uses the last separator: "A::B::C" gives "C", and a key
            // without "::" is returned unchanged.
            int i = key.LastIndexOf(KeySeparator, StringComparison.Ordinal);
            return i >= 0 ? key.Substring(i + KeySeparator.Length) : key;
        }

        private LibraryItem Make(string path) => new LibraryItem(path, KeyFor(path));

        // ----- write / manage ---------------------------------------------------

        /// <summary>Create a subfolder and return its full path. The name is made filesystem-safe.</summary>
        public string CreateFolder(string parentFolder, string name, out string error)
        {
            error = null;
            // A blank name yields null here and is rejected just below.
            var safe = MakeSafeFileName(name);
            if (string.IsNullOrWhiteSpace(safe)) { error = "Invalid folder name."; return null; }
            try
            {
                var path = System.IO.Path.Combine(string.IsNullOrEmpty(parentFolder) ? Folder : parentFolder, safe);
                // An existing folder is reported rather than reused, so two folders are never
                // merged.
                if (System.IO.Directory.Exists(path)) { error = $"A folder named '{safe}' already exists."; return null; }
                System.IO.Directory.CreateDirectory(path);
                return path;
            }
            catch (Exception ex) { error = ex.Message; return null; }
        }

        /// <summary>Delete a library subfolder and everything in it. The library root is never deletable.</summary>
        public bool DeleteFolder(string folder, out string error)
        {
            error = null;
            if (string.IsNullOrEmpty(folder)) { error = "No folder."; return false; }
            // The check compares full paths, so a relative or trailing-slash spelling of the root
            // is still refused.
            if (IsRoot(folder)) { error = "The library root can't be deleted."; return false; }
            try
            {
                // A folder that is already gone counts as deleted.
                if (System.IO.Directory.Exists(folder)) System.IO.Directory.Delete(folder, true);
                return true;
            }
            catch (Exception ex) { error = ex.Message; return false; }
        }

        /// <summary>Rename a library subfolder. Returns the new path, or null on failure.</summary>
        public string RenameFolder(string folder, string newName, out string error)
        {
            error = null;
            if (string.IsNullOrEmpty(folder)) { error = "No folder."; return null; }
            if (IsRoot(folder)) { error = "The library root can't be renamed here — use Folder…"; return null; }
            var safe = MakeSafeFileName(newName);
            if (string.IsNullOrWhiteSpace(safe)) { error = "Invalid folder name."; return null; }
            try
            {
                // The renamed folder stays beside the original, under the same parent.
                var parent = System.IO.Path.GetDirectoryName(folder) ?? Folder;
                var target = System.IO.Path.Combine(parent, safe);
                // A target equal to the source ignoring case returns the folder unchanged, so a
                // change of case alone is not applied.
                if (string.Equals(target, folder, StringComparison.OrdinalIgnoreCase)) return folder;
                // An existing folder under the new name is reported rather than merged.
                if (System.IO.Directory.Exists(target)) { error = $"A folder named '{safe}' already exists."; return null; }
                System.IO.Directory.Move(folder, target);
                return target;
            }
            catch (Exception ex) { error = ex.Message; return null; }
        }

        /// <summary>Move an item file into another library folder, keeping its name. Returns the moved item.</summary>
        public LibraryItem MoveItem(LibraryItem item, string targetFolder, out string error)
        {
            error = null;
            if (item == null) { error = "No item."; return null; }
            if (string.IsNullOrEmpty(targetFolder)) { error = "No target folder."; return null; }
            try
            {
                var target = System.IO.Path.Combine(targetFolder, item.Name + ".3dm");
                // Moving an item into the folder it is already in is a no-op that returns the same
                // item.
                if (string.Equals(target, item.FilePath, StringComparison.OrdinalIgnoreCase)) return item;
                // An existing file is never overwritten by a move.
                if (System.IO.File.Exists(target)) { error = $"'{item.Name}' already exists in that folder."; return null; }
                // The target folder is created on demand, so a move can also create a new
                // subfolder.
                System.IO.Directory.CreateDirectory(targetFolder);
                System.IO.File.Move(item.FilePath, target);
                return Make(target);
            }
            catch (Exception ex) { error = ex.Message; return null; }
        }

        /// <summary>
        /// Both sides are compared as full paths without a trailing separator and without regard to
        /// case.
        /// </summary>
        private bool IsRoot(string folder)
            => string.Equals(System.IO.Path.GetFullPath(folder).TrimEnd(System.IO.Path.DirectorySeparatorChar),
                             System.IO.Path.GetFullPath(Folder).TrimEnd(System.IO.Path.DirectorySeparatorChar),
                             StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Create a library item from the currently-selected Rhino objects and save it to
        /// <paramref name="targetFolder"/> (or the root if none). The objects keep their shape and
        /// attributes — it's the same kind of file the rest of the library is made of.
        /// </summary>
        public LibraryItem AddSelection(RhinoDoc doc, string name, out string error, string targetFolder = null)
        {
            error = null;
            if (doc == null) { error = "No active document."; return null; }

            // Objects that cannot be read as geometry are skipped below rather than failing the
            // whole save.
            var selected = doc.Objects.GetSelectedObjects(false, false).ToList();
            if (selected.Count == 0) { error = "Nothing is selected."; return null; }

            // A blank name is rejected here, before anything is written to disk.
            var safeName = MakeSafeFileName(name);
            if (string.IsNullOrWhiteSpace(safeName)) { error = "Invalid item name."; return null; }

            try
            {
                var folder = string.IsNullOrEmpty(targetFolder) ? Folder : targetFolder;
                Directory.CreateDirectory(folder);
                // An existing file of the same name is replaced here; WriteItem instead refuses
                // unless overwrite is set.
                var path = Path.Combine(folder, safeName + ".3dm");

                // The document's unit system travels with the file, so the item keeps its real
                // size when read back.
                using var file = new File3dm { Settings = { ModelUnitSystem = doc.ModelUnitSystem } };
                foreach (var obj in selected)
                {
                    var geom = obj?.Geometry;
                    if (geom == null) continue;
                    // Attributes carry the object's own colour, layer and name.
                    file.Objects.Add(geom, obj.Attributes);
                }

                // If every selected object lacked geometry, no file is written.
                if (file.Objects.Count == 0) { error = "Selection had no storable geometry."; return null; }

                file.Write(path, new File3dmWriteOptions());
                return Make(path);
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Create a library item from arbitrary geometry (used to badge placed instances).
        /// An existing item of the same name is replaced only when <paramref name="overwrite"/> is set.
        /// </summary>
        public LibraryItem WriteItem(string name, IEnumerable<GeometryBase> geometry, IEnumerable<Rhino.DocObjects.ObjectAttributes> attributes,
            UnitSystem units, string targetFolder, bool overwrite, out string error)
        {
            error = null;
            var safeName = MakeSafeFileName(name);
            if (string.IsNullOrWhiteSpace(safeName)) { error = "Invalid item name."; return null; }
            if (geometry == null) { error = "No geometry."; return null; }

            try
            {
                var folder = string.IsNullOrEmpty(targetFolder) ? Folder : targetFolder;
                Directory.CreateDirectory(folder);
                var path = Path.Combine(folder, safeName + ".3dm");
                // Without overwrite, an existing item is left untouched and reported.
                if (File.Exists(path) && !overwrite) { error = $"An object named '{safeName}' already exists."; return null; }

                var attrs = attributes?.ToList();
                using var file = new File3dm { Settings = { ModelUnitSystem = units } };
                // i advances only for non-null geometry, so attributes pair with the non-null
                // geometries in order; a null entry does not use up an attribute.
                int i = 0;
                foreach (var g in geometry)
                {
                    if (g == null) continue;
                    // Geometry beyond the end of the attribute list, or with no attribute list at
                    // all, is added with null attributes.
                    Rhino.DocObjects.ObjectAttributes a = (attrs != null && i < attrs.Count) ? attrs[i] : null;
                    file.Objects.Add(g, a);
                    i++;
                }
                // If every entry was null, no file is written.
                if (file.Objects.Count == 0) { error = "No storable geometry."; return null; }

                file.Write(path, new File3dmWriteOptions());
                return Make(path);
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return null;
            }
        }

        /// <summary>Rename an item's file (keeping its folder). Returns the re-pointed item, or null on failure.</summary>
        public LibraryItem Rename(LibraryItem item, string newName, out string error)
        {
            error = null;
            if (item == null) { error = "No item."; return null; }
            var safeName = MakeSafeFileName(newName);
            if (string.IsNullOrWhiteSpace(safeName)) { error = "Invalid name."; return null; }
            // The same name ignoring case returns the item unchanged, so a change of case alone
            // does not rename the file.
            if (string.Equals(safeName, item.Name, StringComparison.OrdinalIgnoreCase)) return item;

            try
            {
                var dir = Path.GetDirectoryName(item.FilePath) ?? Folder;
                var target = Path.Combine(dir, safeName + ".3dm");
                // An existing item under the new name is never overwritten.
                if (File.Exists(target)) { error = $"An object named '{safeName}' already exists."; return null; }
                File.Move(item.FilePath, target);
                return Make(target);
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return null;
            }
        }

        /// <summary>Delete an item's file from disk.</summary>
        public bool Delete(LibraryItem item, out string error)
        {
            error = null;
            if (item == null) { error = "No item."; return false; }
            try
            {
                // A file that is already missing counts as deleted.
                if (System.IO.File.Exists(item.FilePath)) System.IO.File.Delete(item.FilePath);
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        private static string MakeSafeFileName(string name)
        {
            // Null signals an unusable name; every caller treats that as invalid input.
            if (string.IsNullOrWhiteSpace(name)) return null;
            var invalid = Path.GetInvalidFileNameChars();
            // The name is trimmed, then each character invalid in a file name becomes '_': "Bin/A"
            // gives "Bin_A".
            return new string(name.Trim().Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        }
    }
}
