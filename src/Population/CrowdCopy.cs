using System;
using System.Collections.Generic;

using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

using CrowdControl.Arrangement;

namespace CrowdControl.Population
{
  // A crowd member carries the CrowdControl_Crowd stamp, and FindMembers finds everything that carries the
  // crowd's id. A plain copy of a member keeps that stamp, so without help the copy stays part of the
  // original crowd.
  //
  // The transform events only say a transform was applied. So this watches them together with the add
  // event: every object added between BeforeTransform and AfterTransform of one copying transform is a copy
  // of one of the originals BeforeTransform named. Each copied group of a crowd is then made a crowd of its
  // own — stamped with a fresh crowd id, and pointing at the copies of its base, region, guide and
  // attractors where those were copied too.
  public sealed class CrowdCopy
  {
    static CrowdCopy _shared;
    Batch _open;
    bool _watching;
    bool _loading;
    public static CrowdCopy Shared { get { return _shared ?? (_shared = new CrowdCopy()); } }
    CrowdCopy() { }

    sealed class Batch
    {
      public uint EventId;
      public Transform Transform;
      public readonly List<Guid> Originals = new List<Guid>();
      public readonly List<Guid> Added = new List<Guid>();
    }

    // Crowds that gained a stamped member outside of a copying transform, such as a paste. They are
    // checked at Idle, once the addition has been completed.
    readonly HashSet<Guid> _arrived = new HashSet<Guid>();

    public void Watch()
    {
      // Subscribing twice would handle every event twice, so repeated calls do nothing.
      if (_watching) return;
      _watching = true;
      RhinoDoc.BeforeTransformObjects += OnBeforeTransform;
      RhinoDoc.AddRhinoObject += OnObjectAdded;
      RhinoDoc.AfterTransformObjects += OnAfterTransform;
      RhinoDoc.BeginOpenDocument += (s, e) => { _loading = true; };
      RhinoDoc.EndOpenDocument += (s, e) => { _loading = false; _arrived.Clear(); };
      // Checked at Idle, once the paste has been completed. An Undo or Redo in between clears the note.
      RhinoApp.Idle += (s, e) =>
      {
        if (_arrived.Count == 0) return;
        var doc = RhinoDoc.ActiveDoc;
        // An Undo or Redo between the addition and Idle drops every note, because the members may
        // no longer be as they were added.
        if (doc is null || doc.UndoActive || doc.RedoActive) { _arrived.Clear(); return; }
        try { Noticed(doc); }
        catch { _arrived.Clear(); }
      };
    }

    void OnBeforeTransform(object sender, RhinoTransformObjectsEventArgs e)
    {
      // Only a transform that copies its objects is watched.
      if (!e.ObjectsWillBeCopied) { _open = null; return; }

      var b = new Batch { EventId = e.TransformEventId, Transform = e.Transform };
      if (e.Objects is not null)
        foreach (var o in e.Objects)
          if (o is not null) b.Originals.Add(o.Id);
      // A copy with no named originals opens no batch, and the later additions are then treated as
      // ordinary arrivals.
      _open = b.Originals.Count > 0 ? b : null;
    }

    void OnObjectAdded(object sender, RhinoObjectEventArgs e)
    {
      // A copy's objects are added between Before and After, one each and through the same event.
      if (_open is not null) { _open.Added.Add(e.ObjectId); return; }

      // Additions made by the populator itself, and objects read while a document opens, are not
      // pastes.
      if (Populator.Adding > 0 || _loading) return;
      var doc = RhinoDoc.ActiveDoc;
      // Undo and Redo restore stamped members as they were, so those are not noted.
      if (doc is null || doc.UndoActive || doc.RedoActive) return;

      var stamp = e.TheObject?.Attributes.GetUserString(CrowdStore.CrowdKey);
      if (string.IsNullOrEmpty(stamp)) return;
      if (Guid.TryParse(stamp, out var crowd) && crowd != Guid.Empty)
        _arrived.Add(crowd);
    }

    // A crowd that gained members outside of a copying transform. If its members now fall into two or more
    // groups, a pasted copy shares the crowd with its original, and the user is told so.
    void Noticed(RhinoDoc doc)
    {
      foreach (var crowd in _arrived)
      {
        var members = CrowdStore.FindMembers(doc, crowd);
        if (members.Count == 0) continue;

        var groups = new HashSet<int>();
        foreach (var id in members)
        {
          var o = doc.Objects.FindId(id);
          var list = o?.Attributes.GetGroupList();
          // The same keying as in Split. Ungrouped members all count as -1, so two distinct keys
          // mean at least two separate groups.
          groups.Add(list is { Length: > 0 } ? list[0] : -1);
        }
        if (groups.Count >= 2)
          RhinoApp.WriteLine("Crowd Control: those members belong to the same crowd as the ones they were copied from, so editing either will rebuild both. A pasted crowd cannot be told apart from the original — copy a crowd with Copy, or by dragging the Gumball with Alt (Option on Mac), and the copy becomes a crowd of its own.");
      }
      // Cleared after each check, so one paste warns only once.
      _arrived.Clear();
    }

    void OnAfterTransform(object sender, RhinoAfterTransformObjectsEventArgs e)
    {
      var b = _open;
      // Cleared before any check, so a stale batch never collects additions from a later,
      // unrelated operation.
      _open = null;

      // A batch belongs only to the transform that opened it. An After event with another id
      // copies nothing, and the batch was already dropped above.
      if (b is null || b.EventId != e.TransformEventId) return;
      if (b.Added.Count == 0) return;

      try { Split(RhinoDoc.ActiveDoc, b); }
      catch (Exception ex) { RhinoApp.WriteLine($"Crowd Control: could not separate the copied crowd ({ex.Message})."); }
    }

    // One crowd can be copied more than once at a time, and the transform carries them all. The copied
    // members are sorted by their crowd id and then by their first group, and each such group is made a
    // crowd of its own from a fresh load of the original crowd's record.
    static void Split(RhinoDoc doc, Batch batch)
    {
      if (doc is null) return;

      // crowd id -> first group id -> the copied members.
      var copied = new Dictionary<Guid, Dictionary<int, List<Guid>>>();
      foreach (var id in batch.Added)
      {
        var o = doc.Objects.FindId(id);
        var value = o?.Attributes.GetUserString(CrowdStore.CrowdKey);
        if (string.IsNullOrEmpty(value)) continue;
        if (!Guid.TryParse(value, out var crowdId) || crowdId == Guid.Empty) continue;

        if (!copied.TryGetValue(crowdId, out var groups))
          copied[crowdId] = groups = new Dictionary<int, List<Guid>>();
        var list = o.Attributes.GetGroupList();
        // Members with no group share the key -1, so all ungrouped copies of one crowd become a
        // single new crowd.
        int groupId = list is { Length: > 0 } ? list[0] : -1;
        if (!groups.TryGetValue(groupId, out var members))
          groups[groupId] = members = new List<Guid>();
        members.Add(id);
      }
      if (copied.Count == 0) return;

      int n = 0;
      bool keptOriginal = false;
      foreach (var crowd in copied)
      {
        // A crowd without a stored record is skipped entirely, and its copies keep their old
        // stamp.
        if (CrowdStore.Load(doc, crowd.Key) == null) continue;
        foreach (var group in crowd.Value)
        {
          // A copy is its own crowd: a fresh id, and its members restamped with it.
          var arranged = CrowdStore.Load(doc, crowd.Key);
          arranged.CrowdId = Guid.NewGuid();
          // Follow fails only on a missing record. In that case the group is left stamped with the
          // original crowd, and nothing is saved.
          if (!Follow(doc, batch, arranged, out bool keptOne)) continue;
          keptOriginal |= keptOne;
          foreach (var x in group.Value)
            Stamp(doc, x, arranged.CrowdId);
          CrowdStore.Save(doc, arranged);
          n++;
        }
      }
      if (n == 0) return;

      RhinoApp.WriteLine(n == 1
        ? "Crowd Control: the copy is its own crowd now — edit it without touching the original."
        : $"Crowd Control: the {n} copies are crowds of their own now.");
      if (keptOriginal)
        RhinoApp.WriteLine("Crowd Control: it still points at the original's base or region, since those were not part of the copy — copy them too, or set a region on the copy.");
    }

    // Points the copy's record at the copies of its base, region, guide and attractors, where the copy
    // operation made them, and moves its stored curves, seed point and row direction by the copy's
    // transform. A reference whose object was not copied is left on the original's, and keptOriginal says so.
    static bool Follow(RhinoDoc doc, Batch batch, CrowdData data, out bool keptOriginal)
    {
      keptOriginal = false;
      if (data is null) return false;

      var baseId = Followed(doc, batch, data.BaseId, ref keptOriginal);
      var regionId = Followed(doc, batch, data.RegionId, ref keptOriginal);
      var guideId = Followed(doc, batch, data.GuideId, ref keptOriginal);
      // Guid.Empty means "not copied", so that reference keeps pointing at the original's object.
      bool baseFollowed = baseId != Guid.Empty, regionFollowed = regionId != Guid.Empty, guideFollowed = guideId != Guid.Empty;
      if (baseFollowed) data.BaseId = baseId;
      if (regionFollowed) data.RegionId = regionId;
      if (guideFollowed) data.GuideId = guideId;
      // the region and guide curves move with the copy when those were copied, and the seed point when the
      // base was
      if (regionFollowed && data.RegionCurve is not null)
      {
        var c = data.RegionCurve.DuplicateCurve();
        c.Transform(batch.Transform);
        data.RegionCurve = c;
      }
      if (guideFollowed && data.GuideCurve is not null)
      {
        var c = data.GuideCurve.DuplicateCurve();
        c.Transform(batch.Transform);
        data.GuideCurve = c;
      }
      // The seed point moves only with the base, because it lies on the base.
      if (baseFollowed && data.RegionSeed.IsValid)
      {
        var p = data.RegionSeed;
        p.Transform(batch.Transform);
        data.RegionSeed = p;
      }
      // The row direction is moved by the transform whatever was copied, because it belongs to the
      // crowd and not to a referenced object.
      if (data.RowDirection.IsValid && !data.RowDirection.IsZero)
      {
        var d = data.RowDirection;
        d.Transform(batch.Transform);
        // The direction keeps its old value when the transformed vector cannot be unitized, for
        // instance when the transform collapses it to zero.
        if (d.Unitize()) data.RowDirection = d;
      }
      if (data.AttractorRefs is not null)
      {
        for (int j = 0; j < data.AttractorRefs.Count; j++)
        {
          var r = data.AttractorRefs[j];
          var p = Followed(doc, batch, r.Id, ref keptOriginal);
          if (p != Guid.Empty)
            data.AttractorRefs[j] = r.IsEdge ? new AttractorRef(p, r.Kind, r.Index) : new AttractorRef(p);
        }
      }
      return true;
    }

    // The copy of a referenced object when the copy operation made one, Guid.Empty when it did not; in the
    // latter case keptOriginal is set.
    static Guid Followed(RhinoDoc doc, Batch batch, Guid id, ref bool keptOriginal)
    {
      if (id == Guid.Empty) return Guid.Empty;
      var c = CopyOf(doc, batch, id);
      if (c == Guid.Empty) keptOriginal = true;
      return c;
    }

    // A copy's object is the added object of the same type whose bounding box center lies nearest the
    // original's center moved by the transform, within ten percent of the original's corner-to-corner
    // distance (or the model tolerance for a degenerate box).
    static Guid CopyOf(RhinoDoc doc, Batch batch, Guid original)
    {
      // Only objects named in BeforeTransform can have a copy. A reference to anything else stays
      // on the original.
      if (original == Guid.Empty || !batch.Originals.Contains(original)) return Guid.Empty;
      var o = doc.Objects.FindId(original);
      if (o?.Geometry is null) return Guid.Empty;
      var bb = o.Geometry.GetBoundingBox(true);
      if (!bb.IsValid) return Guid.Empty;

      var target = bb.Center;
      target.Transform(batch.Transform);
      // Example: a 10×10×10 box has a diagonal of about 17.32, so a candidate's center must lie
      // within about 1.73 of the moved center.
      double gap = 0.1 * bb.Min.DistanceTo(bb.Max);
      if (gap <= 2.3283064365386963e-10) gap = doc.ModelAbsoluteTolerance;

      var best = Guid.Empty;
      double bestGap = double.MaxValue;
      foreach (var candidate in batch.Added)
      {
        // The original itself is never its own copy, even if it shows up among the added ids.
        if (candidate == original) continue;
        var co = doc.Objects.FindId(candidate);
        // Only an object of the same type can be a copy, so a curve is never matched to a surface
        // nearby.
        if (co?.Geometry is null || co.ObjectType != o.ObjectType) continue;
        var cb = co.Geometry.GetBoundingBox(true);
        if (!cb.IsValid) continue;
        double d = cb.Center.DistanceTo(target);
        if (d < bestGap) { bestGap = d; best = candidate; }
      }
      // The nearest candidate is rejected when it lies farther than the gap. This keeps an
      // unrelated object of the same type from being taken as the copy.
      return bestGap <= gap ? best : Guid.Empty;
    }

    // Restamps a copied member with the id of the crowd it now belongs to.
    static void Stamp(RhinoDoc doc, Guid member, Guid crowdId)
    {
      var o = doc.Objects.FindId(member);
      if (o is null) return;
      // The attributes are changed on a duplicate, and that duplicate is then handed to
      // ModifyAttributes.
      var attrs = o.Attributes.Duplicate();
      attrs.SetUserString(CrowdStore.CrowdKey, crowdId.ToString());
      doc.Objects.ModifyAttributes(o, attrs, true);
    }
  }
}
