/*
 * Answers an edit to a crowd's block definition made in the document. The idle loop calls
 * AskAboutBlockEdit once for each queued definition name. The user keeps the edit in the document,
 * writes it over the library object, or saves it as a new library object; in the last case one
 * crowd, or every crowd sharing the block, is moved onto it. _askingAboutEdit is held for the
 * whole exchange, so the definition changes made by rebuilding are not queued as further edits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Rhino.DocObjects;
using Rhino.Geometry;
using CrowdControl.Library;
using CrowdControl.Population;

namespace CrowdControl.UI
{
  public partial class CrowdControlPanel
  {
    // A crowd's block was edited in the document: ask whether the library object changes too,
    // or whether the edit becomes a new library object.
    void AskAboutBlockEdit()
    {
      var doc = Doc;
      var lib = Lib;
      // Without a document or a library, the whole queue is dropped rather than kept for later.
      if (doc == null || lib == null)
      {
        _editedDefinitions.Clear();
        return;
      }

      // One definition is handled per call; the rest stay queued for later idle passes.
      var defName = _editedDefinitions.First();
      _editedDefinitions.Remove(defName);
      var idef = doc.InstanceDefinitions.Find(defName);
      if (idef == null) return;

      // Queued names always start with DefPrefix, so the rest of the name is the library key.
      var key = defName.Substring(DefPrefix.Length);
      var itemName = LibraryManager.NameFromKey(key);
      var existing = lib.FindByKey(key);

      _askingAboutEdit = true;
      try
      {
        int choice = AskBlockEditChoice(itemName, existing != null);
        if (choice == 0)
        {
          SetStatus("Block edit kept in this document only — library '" + itemName + "' unchanged.");
          return;
        }

        var geometry = new List<GeometryBase>();
        var attributes = new List<ObjectAttributes>();
        // Each part's geometry and attributes are duplicated and put on layer index 0; parts with
        // no geometry are skipped.
        foreach (var part in idef.GetObjects())
        {
          if (part?.Geometry == null) continue;
          geometry.Add(part.Geometry.Duplicate());
          var attr = part.Attributes?.Duplicate() ?? new ObjectAttributes();
          attr.LayerIndex = 0;
          attributes.Add(attr);
        }
        if (geometry.Count == 0)
        {
          SetStatus("That block has no geometry to save.");
          return;
        }

        // Both an updated and a new object go into the existing object's folder, or into the
        // library root when there is no existing object.
        var folder = existing != null ? Path.GetDirectoryName(existing.FilePath) : lib.Folder;
        if (choice == 1)
        {
          var updated = lib.WriteItem(itemName, geometry, attributes, doc.ModelUnitSystem, folder, true, out var writeError);
          if (updated == null)
          {
            SetStatus("Could not update the library: " + writeError);
            return;
          }
          ThumbnailRenderer.Clear();
          ReloadLibrary();
          SelectByKey(updated.Key);
          SetStatus("Library object '" + itemName + "' updated from the block edit.");
          return;
        }

        // The suggested name is the next free numbered copy in that folder.
        if (!Rhino.UI.Dialogs.ShowEditBox("New library object", "Name for the edited object:", NextCopyName(itemName, folder), false, out var newName))
        {
          SetStatus("Block edit left in this document only.");
          return;
        }
        var added = lib.WriteItem(newName, geometry, attributes, doc.ModelUnitSystem, folder, false, out var addError);
        if (added == null)
        {
          SetStatus("Could not add the new object: " + addError);
          return;
        }

        // One crowd to move onto the new object: the one being edited, or the only one using it.
        var crowds = CrowdsUsing(idef);
        // The crowd being edited is chosen if it uses the block, otherwise the only crowd using
        // it. If crowds A and B share the block and neither is being edited, there is no target.
        var target = crowds.Contains(_crowdId) ? _crowdId : crowds.Count == 1 ? crowds[0] : Guid.Empty;
        var targetData = target == Guid.Empty ? null : CrowdStore.Load(doc, target);
        // A target whose record cannot be loaded is dropped, which sends the flow down the
        // shared-block path.
        if (targetData == null) target = Guid.Empty;

        if (target != Guid.Empty)
        {
          // A crowd other than the edited one is adopted first, because RebuildCrowd works only on
          // _crowdId.
          if (target != _crowdId) AdoptCrowd(target, targetData);
          if (RebuildCrowd(added))
          {
            // The other crowds are said to stay on the old name only when the old definition was
            // restored and there were other crowds.
            bool restored = existing != null && Populator.RestoreDefinition(doc, existing);
            ThumbnailRenderer.Clear();
            ReloadLibrary();
            SelectByKey(added.Key);
            SetStatus("Saved as '" + added.Name + "'; this crowd now uses it"
              + (restored && crowds.Count > 1 ? $", the other {crowds.Count - 1} stay on '{itemName}'." : "."));
            return;
          }
          ReloadLibrary();
          SelectByKey(added.Key);
          return;
        }

        // Several crowds share the block: they all move onto the new object.
        try { doc.InstanceDefinitions.Modify(idef, DefPrefix + added.Key, idef.Description, true); }
        catch { }
        foreach (var id in crowds)
        {
          var data = CrowdStore.Load(doc, id);
          if (data == null) continue;
          data.ItemKey = added.Key;
          CrowdStore.Save(doc, data);
        }
        ThumbnailRenderer.Clear();
        ReloadLibrary();
        SelectByKey(added.Key);
        SetStatus(crowds.Count == 0
          ? "Saved as '" + added.Name + "'."
          : $"Saved as '{added.Name}'; {crowds.Count} crowds share that block, so all now use it.");
      }
      finally
      {
        _askingAboutEdit = false;
      }
    }

    // 0: keep the edit in the document only; 1: update the library object; 2: a new library object.
    int AskBlockEditChoice(string itemName, bool exists)
    {
      // Closing without either button leaves the result at its default 0, which keeps the edit in
      // the document; an exception while showing also gives 0.
      using var dlg = new Dialog<int>
      {
        Title = "Block edited",
        Padding = new Padding(14),
        Resizable = false,
        MinimumSize = new Size(430, 0),
      };
      var message = new Label
      {
        Text = "The block for '" + itemName + "' was edited, so every member of that crowd changed with it.\n\nShould the library object change too, or should this become a new library object?",
        Wrap = WrapMode.Word,
      };
      var update = new Button
      {
        Text = exists ? "Update '" + itemName + "'" : "Save as '" + itemName + "'",
        MinimumSize = new Size(150, 26),
      };
      var asNew = new Button
      {
        Text = "New library object…",
        MinimumSize = new Size(150, 26),
      };
      update.Click += (s, e) => dlg.Close(1);
      asNew.Click += (s, e) => dlg.Close(2);
      dlg.DefaultButton = update;
      dlg.Content = new StackLayout
      {
        Spacing = 12,
        HorizontalContentAlignment = HorizontalAlignment.Stretch,
        Items =
        {
          message,
          new StackLayoutItem(new StackLayout
          {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Items = { update, asNew },
          }, HorizontalAlignment.Center, false),
        },
      };
      try { return dlg.ShowModal(this); }
      catch { return 0; }
    }

    // The crowds whose members are instances of this block.
    static List<Guid> CrowdsUsing(InstanceDefinition idef)
    {
      // Reads the crowd id stamped on each instance of the block, skipping duplicates, so each
      // crowd appears once. If GetReferences throws, the list is empty.
      var crowds = new List<Guid>();
      if (idef == null) return crowds;
      RhinoObject[] references;
      try { references = idef.GetReferences(0); }
      catch { return crowds; }
      foreach (var obj in references)
      {
        var stamped = obj?.Attributes?.GetUserString(CrowdStore.CrowdKey);
        if (!string.IsNullOrEmpty(stamped) && Guid.TryParse(stamped, out var id) && !crowds.Contains(id))
          crowds.Add(id);
      }
      return crowds;
    }

    // The base name with a two-digit number that no file in the folder has yet.
    string NextCopyName(string baseName, string folder)
    {
      // A trailing number is dropped only after a space: "Chair 03" becomes "Chair" while "Chair3"
      // stays. The first free name is then "Chair 01", "Chair 02" and so on up to 999, and after
      // that "Chair copy".
      string stem = (baseName ?? "Object").TrimEnd();
      int end = stem.Length;
      while (end > 0 && char.IsDigit(stem[end - 1])) end--;
      if (end < stem.Length && end > 0 && char.IsWhiteSpace(stem[end - 1]))
        stem = stem.Substring(0, end).TrimEnd();

      string dir = string.IsNullOrEmpty(folder) ? Lib?.Folder : folder;
      for (int n = 1; n < 1000; n++)
      {
        string name = $"{stem} {n:00}";
        // With no folder at all, "01" is taken without checking.
        if (dir == null || !File.Exists(Path.Combine(dir, name + ".3dm"))) return name;
      }
      return stem + " copy";
    }
  }
}
