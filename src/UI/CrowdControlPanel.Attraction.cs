/*
 * Picks and clears attractors for the crowd being edited. Setting them runs a document pick while
 * _applying is held, so the selection events the pick raises are not read as a region to arm.
 * Clearing them, or a pick that succeeds, drops the attractor fingerprint, refreshes the
 * arrangement rows and queues a rebuild through RequestRegen.
 */
namespace CrowdControl.UI
{
  public partial class CrowdControlPanel
  {
    const string KeepInsideTip = "Only place members whose whole footprint fits inside the region — no overhang.";
    const string UnlinkTip = "Stop this crowd following its region and the object it stands on. Editing, trimming, capping, joining or deleting them no longer rebuilds it, and the members stay exactly as they are. Populate still rebuilds when pressed — this governs the automatic link, not the button. Press Link to follow again.";

    // Points, curves and edges, picked together; a failure is reported and the attractors
    // already in effect are left unchanged.
    void OnSetAttractors()
    {
      // _applying is raised for the pick so OnSelectionEvent ignores it, and _dirty is cleared in
      // finally so a selection the pick leaves behind is not polled on the next idle pass.
      _applying = true;
      int picked;
      string message;
      try
      {
        picked = CrowdPicks.Attractors(Doc, _crowdId, _attractorRefs, out message);
      }
      finally
      {
        _applying = false;
        _dirty = false;
      }
      // A count of zero or less means nothing was set; the message from CrowdPicks explains why,
      // and _attractorRefs is left as it was.
      if (picked <= 0)
      {
        SetStatus(message);
        return;
      }
      // A null fingerprint makes WatchAttractors take its next reading of the new set as a
      // baseline rather than as an edit.
      _attractorSig = null;
      UpdateArrangementControls();
      UpdateEnabled();
      RequestRegen();
      SetStatus("Sizing against " + AttractorSummary() + ".");
    }

    void OnClearAttractors()
    {
      // Clearing an empty set does nothing, so no rebuild is queued and the status is left
      // unchanged.
      if (_attractorRefs.Count == 0) return;
      _attractorRefs.Clear();
      _attractorSig = null;
      UpdateArrangementControls();
      UpdateEnabled();
      RequestRegen();
      SetStatus("Attractors cleared — members are back to the crowd's own size.");
    }
  }
}
