using System.Collections.Generic;
using CrowdControl.Arrangement;
using Rhino;
using Rhino.DocObjects;

namespace CrowdControl.Population;

/// <summary>
/// Keeps every crowd in step with the things it was built on: the base it was laid out on, the
/// region it fills, the curve it follows and the attractors it answers to. Move any of those and
/// the crowd follows.
/// 
/// It is reactive rather than predictive: changes to linked objects are noted, and a crowd is only
/// rebuilt once nothing it follows has changed for a short while. The crowd whose handles are being
/// dragged is given longer, so the permanent follower does not replace geometry under the drag.
/// </summary>
public sealed class CrowdLinks
{
    /// <summary>A follower is never applied while an object it follows is changing again.</summary>
    private const int QuietMs = 250;

    /// <summary>
    /// How long the crowd being dragged is left to its own preview before the permanent follower is
    /// allowed to apply.
    /// </summary>
    private const int GraceMs = 1500;

    private static CrowdLinks _shared;

    /// <summary>
    /// The document the index was built from; a different active document means the index has to
    /// be built again.
    /// </summary>
    private uint _indexedDoc;

    public static CrowdLinks Shared => _shared ??= new CrowdLinks();

    /// <summary>What each crowd was last built from, so a change that is not a link is ignored.</summary>
    private readonly Dictionary<System.Guid, Link> _links = new();

    /// <summary>Which crowds an object is part of - the inverse index, so a change costs nothing.</summary>
    private readonly Dictionary<System.Guid, List<System.Guid>> _followers = new();

    /// <summary>Crowds with a change of their links noted but not yet looked at.</summary>
    private readonly Dictionary<System.Guid, Queued> _waiting = new();

    /// <summary>The stored revision the index was built against.</summary>
    private int _indexedRevision = -1;

    private bool _applying;
    private bool _undone;
    private bool _mappingTouched;
    private bool _watching;
    private bool _sweepWanted;
    private int _unwraps;

    private CrowdLinks() { }

    /// <summary>
    /// Starts the watching. Idempotent and cheap to call more than once.
    /// </summary>
    public void Watch()
    {
        if (_watching) return;
        _watching = true;

        // A replaced object is reported with the id of whatever took its place.
        RhinoDoc.ReplaceRhinoObject += (s, e) => Touched(Id(e));

        RhinoDoc.DeleteRhinoObject += (s, e) => Touched(e.ObjectId);
        RhinoDoc.UndeleteRhinoObject += (s, e) => Touched(e.ObjectId);

        // A mapping change does not touch the geometry, so none of the events above report it.
        RhinoDoc.TextureMappingEvent += (doc, e) => _mappingTouched = true;

        // Crowds left without members are swept once a document has been opened (not merged).
        RhinoDoc.EndOpenDocument += (s, e) => { if (!e.Merge) _sweepWanted = true; };

        // Not a timer: nothing is rebuilt except when the application is idle.
        RhinoApp.Idle += OnIdle;
    }

    private static System.Guid Id(RhinoReplaceObjectEventArgs e)
    {
        // Either side of the event may be missing, and reading them may throw; an empty id is
        // dropped by Touched.
        try { return e.NewRhinoObject?.Id ?? e.OldRhinoObject?.Id ?? System.Guid.Empty; }
        catch { return System.Guid.Empty; }
    }

    /// <summary>Notes that an object changed. Says nothing about whether anything needs doing.</summary>
    private void Touched(System.Guid id)
    {
        // Our own work moves the followers, and that is not something to answer with more work.
        if (_applying || id == System.Guid.Empty) return;

        // Changes made by undo or redo are not followed.
        var doc = RhinoDoc.ActiveDoc;
        // Undo and redo restore crowds as they were, so following them would stack a second change
        // on top.
        if (doc == null || doc.UndoActive || doc.RedoActive) return;

        if (!_followers.TryGetValue(id, out var crowds)) return;
        // One shared entry for every crowd of the object, so all of them restart their quiet
        // period from this change; a later change overwrites the tick and pushes the rebuild back.
        var queued = new Queued { Tick = System.Environment.TickCount, Revision = CrowdStore.Revision };
        foreach (var crowdId in crowds)
            _waiting[crowdId] = queued;
    }

    private void OnIdle(object sender, System.EventArgs e)
    {
        try { Tick(); }
        catch (System.Exception ex) { RhinoApp.WriteLine("Crowd Control: a crowd could not be kept in step (" + ex.Message + ")."); }
    }

    private void Tick()
    {
        // Nothing while our own edits are running, so a rebuild never kicks itself off again.
        if (_applying || Populator.Adding > 0) return;

        var doc = RhinoDoc.ActiveDoc;
        if (doc == null) return;

        // While undo or redo runs, nothing is followed; the index is rebuilt afterwards.
        if (doc.UndoActive || doc.RedoActive)
        {
            // Remembered so the next idle after undo or redo reindexes, since the crowds it
            // restored may link to different objects.
            _undone = true;
            return;
        }

        if (_sweepWanted)
        {
            _sweepWanted = false;
            Sweep(doc);
        }

        // Any undo, store write or document switch since the last index means links may have been
        // added, dropped or repointed, so the inverse index is rebuilt before anything is
        // followed.
        bool crowds_changed = _undone || _indexedRevision != CrowdStore.Revision || _indexedDoc != doc.RuntimeSerialNumber;
        // Cheap early exit for the common idle case where nothing is waiting and no unwrap check
        // is due.
        if (!crowds_changed && _waiting.Count == 0 && _unwraps == 0 && !_mappingTouched) return;
        _undone = false;
        if (crowds_changed) Reindex(doc);

        // Unwrapping changes where a crowd's articles land without changing the geometry, so
        // crowds that watch it are checked whenever a mapping may have changed.
        if (_unwraps > 0 || _mappingTouched)
        {
            PollUnwraps(doc);
            _mappingTouched = false;
        }

        if (_waiting.Count == 0) return;

        var driven = UI.CrowdHandles.Shared.DrivenCrowd;
        int now = System.Environment.TickCount;
        List<System.Guid> due = null;
        foreach (var pair in _waiting)
        {
            // The crowd whose handles are being pulled about is left to its own preview for a
            // while; everything else is followed as soon as the watching is quiet.
            int need = pair.Key == driven ? GraceMs : QuietMs;
            if (Elapsed(pair.Value.Tick, now) >= need) (due ??= new List<System.Guid>()).Add(pair.Key);
        }
        if (due == null) return;

        // Set for the whole batch so replace events raised by the rebuilds are ignored in Touched.
        _applying = true;
        try
        {
            foreach (var crowdId in due)
            {
                var queued = _waiting[crowdId];
                _waiting.Remove(crowdId);

                // A driven crowd whose stored data changed since the change was noted is not
                // rebuilt here; its current links are taken as settled instead.
                if (crowdId == driven && CrowdStore.Revision != queued.Revision)
                {
                    if (_links.TryGetValue(crowdId, out var link))
                    {
                        link.Settled = CrowdEditor.LinkFingerprint(doc, link.Refs);
                        link.Layout = CrowdEditor.UnwrapFingerprint(doc, link.Refs);
                    }
                    continue;
                }

                Follow(doc, crowdId);
            }
        }
        finally { _applying = false; }
    }

    /// <summary>
    /// Takes away the crowds left without a member.
    ///
    /// Not a change to the document, so the drawing is not marked dirty by it.
    /// </summary>
    private static void Sweep(RhinoDoc doc)
    {
        bool wasChanged = doc.Modified;
        int swept = CrowdStore.Sweep(doc);
        if (swept == 0) return;

        // Only restores the flag when the document was clean before, so real unsaved edits stay
        // marked.
        if (!wasChanged) doc.Modified = false;
        RhinoApp.WriteLine(swept == 1
            ? "Crowd Control: forgot the settings of 1 crowd that has no members left."
            : $"Crowd Control: forgot the settings of {swept} crowds that have no members left.");
    }

    /// <summary>
    /// Queues a crowd whose unwrapping has changed, so it is laid out again to the new layout.
    /// Only crowds that watch unwrapping and are not already waiting are looked at.
    /// </summary>
    private void PollUnwraps(RhinoDoc doc)
    {
        int now = System.Environment.TickCount;
        foreach (var pair in _links)
        {
            var link = pair.Value;
            // Crowds already waiting are skipped, since the rebuild they face lays them out to the
            // current unwrap anyway.
            if (!link.Unwrap || _waiting.ContainsKey(pair.Key)) continue;

            var layout = CrowdEditor.UnwrapFingerprint(doc, link.Refs);
            if (layout == link.Layout) continue;

            link.Layout = layout;
            _waiting[pair.Key] = new Queued { Tick = now, Revision = CrowdStore.Revision };
        }
    }

    /// <summary>
    /// Rebuilds the index from the crowds stored in the document.
    /// </summary>
    private void Reindex(RhinoDoc doc)
    {
        _indexedRevision = CrowdStore.Revision;
        _indexedDoc = doc.RuntimeSerialNumber;
        // Links themselves are kept across a reindex so their fingerprints survive; only crowds no
        // longer present are dropped below.
        _followers.Clear();
        _unwraps = 0;

        var present = new HashSet<System.Guid>();
        foreach (var id in CrowdStore.All(doc))
        {
            var crowd = CrowdStore.Load(doc, id);
            // Unlinked crowds and crowds with no linked object at all are left out, so nothing
            // ever queues them.
            if (crowd == null || crowd.RegionUnlinked) continue;
            if (crowd.RegionId == System.Guid.Empty && crowd.BaseId == System.Guid.Empty
                && crowd.GuideId == System.Guid.Empty && (crowd.AttractorRefs == null || crowd.AttractorRefs.Count == 0))
                continue;

            present.Add(id);

            // The fingerprints are only taken afresh when the crowd's links themselves changed.
            if (!_links.TryGetValue(id, out var link)) _links[id] = link = new Link();
            // Fingerprints are only retaken when the links differ; otherwise a pending change
            // would be mistaken for the settled state and lost.
            if (!SameRefs(link.Refs, crowd))
            {
                link.Refs = crowd;
                link.Settled = CrowdEditor.LinkFingerprint(doc, crowd);
                link.Layout = CrowdEditor.UnwrapFingerprint(doc, crowd);
            }
            else
            {
                link.Refs = crowd;
            }

            link.Unwrap = CrowdEditor.WatchesUnwrap(crowd);
            if (link.Unwrap) _unwraps++;

            Follow(crowd.RegionId, id);
            Follow(crowd.BaseId, id);
            Follow(crowd.GuideId, id);

            if (crowd.AttractorRefs != null)
                foreach (var a in crowd.AttractorRefs) Follow(a.Id, id);
        }

        var gone = new List<System.Guid>();
        foreach (var id in _links.Keys) if (!present.Contains(id)) gone.Add(id);
        foreach (var id in gone) { _links.Remove(id); _waiting.Remove(id); }
    }

    /// <summary>
    /// Whether two crowds are laid out against the same links.
    /// </summary>
    private static bool SameRefs(CrowdData a, CrowdData b)
    {
        // A null on either side counts as different, so a new link always takes fresh
        // fingerprints.
        if (a == null || b == null) return false;
        return a.RegionId == b.RegionId
               && a.BaseId == b.BaseId
               && a.GuideId == b.GuideId
               && string.Equals(a.ArrangementKey, b.ArrangementKey, System.StringComparison.Ordinal)
               && Same(a.AttractorRefs, b.AttractorRefs);
    }

    private void Follow(System.Guid objectId, System.Guid crowdId)
    {
        if (objectId == System.Guid.Empty) return;
        if (!_followers.TryGetValue(objectId, out var list)) _followers[objectId] = list = new List<System.Guid>();
        // One object can fill several roles for the same crowd, and the crowd is still listed
        // once.
        if (!list.Contains(crowdId)) list.Add(crowdId);
    }

    /// <summary>
    /// Rebuilds a crowd when the thing it was built on has moved - the condition checked against
    /// the fingerprint it was last followed to - recording the new one afterwards so it does not
    /// come round again for no reason.
    /// </summary>
    private void Follow(RhinoDoc doc, System.Guid crowdId)
    {
        if (!_links.TryGetValue(crowdId, out var link)) return;

        var fingerprint = CrowdEditor.LinkFingerprint(doc, link.Refs);
        // A null fingerprint never counts as settled, so a crowd whose links cannot be
        // fingerprinted is looked at every time it is queued.
        if (fingerprint != null && fingerprint == link.Settled) return;
        // Recorded before the rebuild, so a rebuild that fails or returns early does not bring the
        // crowd straight back on the next change check.
        link.Settled = fingerprint;

        var crowd = CrowdStore.Load(doc, crowdId);
        if (crowd == null || crowd.RegionUnlinked) return;

        // A crowd whose members are all gone is not rebuilt.
        if (CrowdStore.FindMembers(doc, crowdId).Count == 0) return;

        // Cached surface layouts are cleared so the rebuild reads the moved geometry, not the
        // layout from before.
        CrowdControl.Arrangement.UvDrape.Forget();
        CrowdControl.Arrangement.UvSheets.Forget();

        // The rebuild and the geometry changes it records are one undoable step.
        uint record = 0;
        // A failed begin leaves record at zero, and the rebuild then runs without an undo record
        // of its own.
        try { record = doc.BeginUndoRecord("Crowd Control: follow what it was built on"); }
        catch { }

        try
        {
            using (new UI.Meter("Crowd Control"))
            using (var escape = new UI.Escape())
            {
                bool done = CrowdEditor.Rebuild(doc, crowd, CrowdControlPlugin.Instance?.Library, out var problem,
                    (text, fraction) => UI.Meter.Show(text, fraction), () => escape.Pressed, null);

                if (done)
                {
                    doc.Views.Redraw();
                    RhinoApp.WriteLine("Crowd Control: " + problem + " Followed what it was built on.");
                }
                else if (!string.IsNullOrEmpty(problem))
                {
                    RhinoApp.WriteLine("Crowd Control: " + problem);
                }
            }

            // Taken again after the rebuild, because the rebuild itself moves geometry the
            // fingerprint covers; without this the crowd would be queued against its own output.
            link.Settled = CrowdEditor.LinkFingerprint(doc, link.Refs);
            link.Layout = CrowdEditor.UnwrapFingerprint(doc, link.Refs);
        }
        finally
        {
            if (record != 0)
            {
                try { doc.EndUndoRecord(record); } catch { }
            }
        }
    }

    /// <summary>Milliseconds from one tick count to another.</summary>
    private static int Elapsed(int from, int to)
    {
        unchecked
        {
            // TickCount wraps after about 24.9 days, and unchecked subtraction still gives the
            // right gap across the wrap; a negative gap is treated as long overdue, so the crowd
            // is followed at once rather than held back.
            int d = to - from;
            return d >= 0 ? d : int.MaxValue;
        }
    }

    private static bool Same(List<AttractorRef> a, List<AttractorRef> b)
    {
        int ca = a?.Count ?? 0, cb = b?.Count ?? 0;
        if (ca != cb) return false;
        // Order matters: the same attractors in another order count as a change.
        for (int i = 0; i < ca; i++) if (!a[i].Equals(b[i])) return false;
        return true;
    }

    /// <summary>What a crowd was last built from, for telling what has changed since.</summary>
    private sealed class Link
    {
        public CrowdData Refs;
        public string Settled;

        /// <summary>Whether the crowd watches unwrapping.</summary>
        public bool Unwrap;

        /// <summary>The unwrap fingerprint the crowd was last laid out to.</summary>
        public string Layout;
    }

    private struct Queued
    {
        public int Tick;
        public int Revision;
    }
}
