/*
 * Reports on the picked attractors and watches them for change. AttractorSummary counts the
 * references that still resolve in the document, split into objects and edges, for the Attract
 * row. WatchAttractors runs on every idle pass and compares a fingerprint of all the references
 * with the last one seen, so that an edit, move or deletion of any of them requests a rebuild.
 */
using System;
using CrowdControl.Population;

namespace CrowdControl.UI
{
  public partial class CrowdControlPanel
  {
    // What is picked, counted by kind, and how many of them are gone from the document.
    string AttractorSummary()
    {
      if (_attractorRefs.Count == 0) return "None";
      var doc = Doc;
      int objects = 0;
      int edges = 0;
      foreach (var r in _attractorRefs)
      {
        // A reference that no longer resolves counts toward neither kind, which is how deleted
        // attractors show up in the next line.
        if (r.Resolve(doc) == null) continue;
        if (r.IsEdge) edges++;
        else objects++;
      }
      int found = objects + edges;
      // Any unresolved reference switches to the found-of-total form: three picks with one deleted
      // read "2 of 3 — the rest deleted".
      if (found != _attractorRefs.Count) return $"{found} of {_attractorRefs.Count} — the rest deleted";
      if (edges == 0) return objects == 1 ? "1 object" : $"{objects} objects";
      if (objects == 0) return edges == 1 ? "1 edge" : $"{edges} edges";
      return $"{objects} object{(objects == 1 ? "" : "s")}, {edges} edge{(edges == 1 ? "" : "s")}";
    }

    // An attractor edited, moved or deleted rebuilds the crowd.
    void WatchAttractors()
    {
      if (_attractorRefs.Count == 0) { _attractorSig = null; return; }
      var doc = Doc;
      if (doc == null) return;

      string sig = CrowdEditor.AttractorFingerprint(doc, _attractorRefs);
      // A null signature means a fresh or reloaded set, so the first reading becomes the baseline
      // and nothing is rebuilt.
      if (_attractorSig == null) { _attractorSig = sig; return; }
      if (sig == _attractorSig) return;

      _attractorSig = sig;
      _attractorStatus.Text = AttractorSummary();
      // The label is refreshed whether or not a crowd exists, but only an edited crowd is rebuilt.
      if (_crowdId != Guid.Empty) RequestRegen();
    }
  }
}
