/*
 * Keeps the panel in step with the document. Subscribe hooks selection, block-definition, mapping,
 * undelete, replace and transform events and the application idle. The handlers mostly set flags,
 * and OnIdle acts on them in a fixed order: polling the selection, watching fingerprints of the
 * region, attractors, guide and base layout, and firing a pending rebuild once its delay has
 * passed. Selecting a crowd's members adopts it, loading its stored settings into the panel, and a
 * viewport handle gesture writes into a single undo record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using CrowdControl.Arrangement;
using CrowdControl.Population;

namespace CrowdControl.UI
{
  public partial class CrowdControlPanel
  {
    // --- Noticing the document ------------------------------------------------

    void Subscribe()
    {
      // Idempotent: a second call adds no duplicate handlers.
      if (_subscribed) return;
      _subscribed = true;

      RhinoDoc.SelectObjects += OnSelectionEvent;
      RhinoDoc.DeselectObjects += OnSelectionEvent;
      RhinoDoc.DeselectAllObjects += OnDeselectAll;

      // A crowd's block being edited is asked about on the next idle pass.
      RhinoDoc.InstanceDefinitionTableEvent += OnInstanceDefinitionEvent;

      RhinoDoc.TextureMappingEvent += OnMappingChanged;
      RhinoDoc.UndeleteRhinoObject += OnUndelete;
      RhinoDoc.ReplaceRhinoObject += OnObjectReplaced;
      RhinoDoc.AfterTransformObjects += OnAfterTransform;

      Rhino.RhinoApp.Idle += OnIdle;
    }

    // A handle gesture opens one undo record, which every write of that gesture goes into.
    void TrackLive(ControlHandle handle)
    {
      // Each call restarts the abandonment clock; only the first call of a gesture opens the undo
      // record.
      if (_loading || _crowdId == Guid.Empty || _regionUnlinked) return;
      var doc = Doc;
      if (doc == null) return;
      _liveStarted = Environment.TickCount;
      if (_liveGesture) return;
      _liveGesture = true;
      _liveUndo = doc.BeginUndoRecord("Crowd Control: adjust arrangement");
    }

    void CommitLive(ControlHandle handle)
    {
      MatchLockedSpacing(handle);

      // Unlinked: the settings are remembered for the next Populate, but
      // what is in the document is not touched.
      if (_regionUnlinked)
      {
        RequestRegen();
        EndLiveUndo();
        return;
      }
      // TrackLive opened no record without a crowd, so there is none to close, and RequestRegen
      // returns at once.
      if (_crowdId == Guid.Empty) { RequestRegen(); return; }

      // This is the write the gesture was waiting for; the pending timer is cancelled so
      // the idle loop does not redo it.
      _regenPending = false;
      RegeneratePopulation();
      EndLiveUndo();
    }

    void EndLiveUndo()
    {
      // The gesture flag is cleared first and the serial zeroed before ending, so a second call
      // does nothing.
      _liveGesture = false;
      if (_liveUndo == 0) return;
      var serial = _liveUndo;
      _liveUndo = 0;
      try { Doc?.EndUndoRecord(serial); } catch { /* document closed underneath */ }
    }

    void UpdateViewportControls()
    {
      // The shared handle manager gets this panel's value bridge, badge menu source and anchor
      // callback every time, even when the handles are then cleared.
      CrowdHandles.Shared.Drive(this, new ValueBridge(this), BadgeCommands, RememberAnchor, _crowdId);

      if (_showControls.Checked == false) { _controls.Clear(); return; }
      if (_crowdId == Guid.Empty) { _controls.Clear(); return; }

      // Anchored to where it was first shown, so changing extent does not push it around.
      _controls.Place(_controlAnchor);
      UpdateControlSelection();
    }

    // The handles show as selected only while the crowd being edited is the one selected.
    void UpdateControlSelection()
    {
      if (_controls == null || !_controls.Active) return;
      var doc = Doc;
      if (doc == null) return;
      // With nothing selected, the handles' selected state is left as it is.
      if (!doc.Objects.GetSelectedObjects(false, false).Any()) return;
      _controls.SetSelected(_crowdId != Guid.Empty && CrowdStore.CrowdFromSelection(doc) == _crowdId);
    }

    // --- What the board can show ---------------------------------------------

    // Everything the badge menu offers, built each time from the choices that still apply
    // to this crowd.
    IEnumerable<ControlCommand> BadgeCommands()
    {
      // The menu is an iterator, so it is built when enumerated and reflects the panel state at
      // that moment.
      if (_crowdId == Guid.Empty) yield break;

      var patterns = ArrangementChoice.PatternsFor(_base != null, _wholeBase)
        .Select(p => new ControlCommand(ArrangementChoice.PatternLabel(p, true), () => ChoosePattern(p)))
        .ToList();
      // A submenu is offered only for a real choice of two or more entries.
      if (patterns.Count > 1) yield return new ControlCommand("Pattern", patterns);

      if (ArrangementChoice.TakesFit(_currentPattern))
      {
        var fits = ArrangementChoice.FitsFor(_currentPattern, _base != null, _wholeBase)
          .Select(f => new ControlCommand(ArrangementChoice.FitLabel(f, true), () => ChooseFit(f)))
          .ToList();
        if (fits.Count > 1) yield return new ControlCommand("Fit", fits);
      }

      // Each toggle flips its check box, and the box's CheckedChanged handler requests the
      // rebuild; Keep inside treats indeterminate as on.
      yield return new ControlCommand("Keep inside region", _keepInside.Checked != false,
        () => _keepInside.Checked = !(_keepInside.Checked != false));
      if (DivergenceApplies)
        yield return new ControlCommand("Fill gaps", _fillGaps.Checked == true,
          () => _fillGaps.Checked = !(_fillGaps.Checked == true));
      yield return new ControlCommand("Size to fit", _sizeToFit.Checked == true,
        () => _sizeToFit.Checked = !(_sizeToFit.Checked == true));

      if (DeformApplies)
        yield return new ControlCommand(_deform.Checked == true ? "Deform to surface" : "Deform to surface…",
          _deform.Checked == true, () => _deform.Checked = !(_deform.Checked == true));

      if (GuideApplies)
        yield return new ControlCommand("Set guide curve…", OnSetGuideCurve);
      if (SideApplies)
        yield return new ControlCommand("Set side to fill…", OnSetRegionSeed);
      yield return new ControlCommand("Set attraction objects…", OnSetAttractors);
    }

    void ChoosePattern(ArrangementPattern pattern)
    {
      // Setting the drop-down runs OnPatternChanged; a pattern not in the list is ignored.
      int i = _patternValues.IndexOf(pattern);
      if (i >= 0) _pattern.SelectedIndex = i;
    }

    void ChooseFit(ArrangementFit fit)
    {
      int i = _fitValues.IndexOf(fit);
      if (i >= 0) _fit.SelectedIndex = i;
    }

    void RememberAnchor(Point3d anchor)
    {
      // Stored in the panel and in the crowd's record, so an adopted crowd places its handles
      // where they were.
      _controlAnchor = anchor;
      var doc = Doc;
      if (doc == null || _crowdId == Guid.Empty) return;
      var data = CrowdStore.Load(doc, _crowdId);
      if (data == null) return;
      data.ControlAnchor = anchor;
      CrowdStore.Save(doc, data);
    }

    // The crowd taken away — its members deleted, or its region with it — takes its
    // handles with it.
    void DropControlsIfCrowdGone()
    {
      if (_applying || _controls == null || !_controls.Active) return;
      var doc = Doc;
      if (doc == null) return;

      // With no region armed, regionThere is false and the handles are cleared as well.
      bool regionThere = _regionId != Guid.Empty
        && doc.Objects.FindId(_regionId) != null;
      bool membersThere = _crowdId == Guid.Empty
        || CrowdStore.FindMembers(doc, _crowdId).Count > 0;
      if (regionThere && membersThere) return;
      // If the members are gone the crowd itself is forgotten; if only the region is gone the
      // crowd is kept and only the handles are cleared.
      if (!membersThere)
      {
        _crowdId = Guid.Empty;
        _crowdRegion = null;
        _controlAnchor = Point3d.Unset;
        UpdateEnabled();
      }
      if (!regionThere || !membersThere) _controls.Clear();
    }

    void Unsubscribe()
    {
      if (!_subscribed) return;
      _subscribed = false;

      RhinoDoc.SelectObjects -= OnSelectionEvent;
      RhinoDoc.DeselectObjects -= OnSelectionEvent;
      RhinoDoc.DeselectAllObjects -= OnDeselectAll;
      RhinoDoc.InstanceDefinitionTableEvent -= OnInstanceDefinitionEvent;
      RhinoDoc.TextureMappingEvent -= OnMappingChanged;
      RhinoDoc.UndeleteRhinoObject -= OnUndelete;
      RhinoDoc.ReplaceRhinoObject -= OnObjectReplaced;
      RhinoDoc.AfterTransformObjects -= OnAfterTransform;
      Rhino.RhinoApp.Idle -= OnIdle;
    }

    void OnInstanceDefinitionEvent(object sender, Rhino.DocObjects.Tables.InstanceDefinitionTableEventArgs e)
    {
      // Changes the panel makes itself, during a placement or while asking, are not queued.
      if (_applying || _askingAboutEdit) return;
      if (e.EventType != Rhino.DocObjects.Tables.InstanceDefinitionTableEventType.Modified) return;

      // Only our own blocks, and only in the active document.
      if (e.Document == null || e.Document != RhinoDoc.ActiveDoc) return;

      var name = e.NewState?.Name;
      // The set ignores case, so repeated events for one block queue it once.
      if (string.IsNullOrEmpty(name) || !name.StartsWith(DefPrefix, StringComparison.OrdinalIgnoreCase)) return;
      _editedDefinitions.Add(name);
    }

    // Something the crowd stands on or is shaped by: its region, guide, base or an attractor.
    bool DependsOn(Guid id)
    {
      // An unlinked crowd depends on nothing, so edits to its former inputs are ignored.
      if (id == Guid.Empty || _regionUnlinked) return false;
      if (id == _regionId || id == _guideId) return true;
      if (_base != null && _base.ObjectId == id) return true;
      foreach (var r in _attractorRefs) if (r.Id == id) return true;
      return false;
    }

    void OnObjectReplaced(object sender, RhinoReplaceObjectEventArgs e)
    {
      // Only flags the edit: the rebuild comes from OnAfterTransform at once, or from OnIdle
      // through the usual delay. Undo and redo are skipped.
      if (_applying || _crowdId == Guid.Empty) return;
      var doc = Doc;
      if (doc == null || doc.UndoActive || doc.RedoActive) return;

      Guid now = Guid.Empty;
      try { now = (e.NewRhinoObject ?? e.OldRhinoObject)?.Id ?? Guid.Empty; }
      catch { /* document changing underneath us */ }
      // A Guid.Empty from a failed read matches nothing in DependsOn.
      if (!DependsOn(now)) return;

      _editedDependency = true;
    }

    // A transform of something the crowd depends on rebuilds it at once.
    void OnAfterTransform(object sender, RhinoAfterTransformObjectsEventArgs e)
    {
      // Acts only on a transform that followed a replace of a dependency, and consumes the flag.
      if (!_editedDependency) return;
      _editedDependency = false;

      var doc = Doc;
      // During a placement or an undo the rebuild is deferred rather than run.
      if (_applying || doc == null || doc.UndoActive || doc.RedoActive)
      {
        RequestRegen();
        return;
      }

      // The pending timer is dropped, since the rebuild happens now.
      _regenPending = false;
      if (!RebuildCrowd(null)) return;

      // What the rebuilt crowd stands on is seen afresh.
      _regionSig = null;
      _guideSig = null;
      _attractorSig = null;
      _layoutSig = null;
    }

    void OnSelectionEvent(object sender, RhinoObjectSelectionEventArgs e)
    {
      // A selection change only marks the panel dirty; OnIdle polls it at most every
      // PollIntervalMs.
      if (!_applying) _dirty = true;
    }

    void OnDeselectAll(object sender, RhinoDeselectAllObjectsEventArgs e)
    {
      if (!_applying) _dirty = true;
    }

    // A member of the crowd being edited brought back, by undo or otherwise: its settings
    // are read again on the next idle pass.
    void OnUndelete(object sender, RhinoObjectEventArgs e)
    {
      if (_applying || _crowdId == Guid.Empty) return;

      // The stamped user string is compared with the crowd id's default string form.
      var stamped = e?.TheObject?.Attributes?.GetUserString(CrowdStore.CrowdKey);
      if (string.IsNullOrEmpty(stamped)) return;
      if (stamped != _crowdId.ToString()) return;

      // A pending rebuild is cancelled; OnIdle reloads the crowd's stored settings instead.
      _undoRestored = true;
      _regenPending = false;
    }

    void OnIdle(object sender, EventArgs e)
    {
      // Nothing runs during a placement or an undo or redo; flags set meanwhile wait for a later
      // pass.
      if (_applying) return;
      var doc = Doc;
      if (doc != null && (doc.UndoActive || doc.RedoActive)) return;

      int now = Environment.TickCount;
      if (_dirty)
      {
        int since = now - _lastPollTick;
        // A negative difference counts as enough time passed, so polling goes ahead rather than
        // waiting.
        if (since < 0 || since >= PollIntervalMs)
        {
          _lastPollTick = now;
          _dirty = false;
          // A selected crowd takes precedence; only when none is selected is the selection tried
          // as a region.
          if (!TryAdoptSelectedCrowd()) TryAutoArmRegion();
          UpdateControlSelection();
        }
      }

      // The watchers run on every pass, each comparing a fingerprint with its last value; the
      // mapping flag is consumed by this pass.
      WatchRegionCurve();
      WatchAttractors();
      WatchGuideCurve();
      WatchBaseLayout(_mappingTouched);
      _mappingTouched = false;
      DropControlsIfCrowdGone();

      // An abandoned gesture closes its undo record after five seconds.
      if (_liveGesture && now - _liveStarted > 5000) EndLiveUndo();

      // One block edit is asked about per pass, and none while a question is open.
      if (_editedDefinitions.Count > 0 && !_askingAboutEdit) AskAboutBlockEdit();

      // While the preview still waits for the document's units it is invalidated, at most 10
      // times; RefreshThumbnails resets the count.
      if (_preview.UnitPending && _unitRetries < 10 && RhinoDoc.ActiveDoc != null)
      {
        _unitRetries++;
        _preview.Invalidate();
      }

      // An undelete of a member loads the stored settings, recentres the handles and ends the
      // pass, skipping the dependency and timer steps below.
      if (_undoRestored)
      {
        _undoRestored = false;
        _regenPending = false;
        var data = doc == null || _crowdId == Guid.Empty ? null : CrowdStore.Load(doc, _crowdId);
        if (data != null) LoadSettings(data);
        _controls?.RecentreAll();
        return;
      }

      // An edit flag left over when no transform followed becomes an ordinary delayed rebuild
      // here.
      if (_editedDependency)
      {
        _editedDependency = false;
        RequestRegen();
      }

      if (_regenPending)
      {
        int waited = now - _regenTick;
        // A negative difference counts as elapsed, so the rebuild is not held back.
        if (waited < 0 || waited >= RegenDelayMs)
        {
          _regenPending = false;
          RegeneratePopulation();
        }
      }
    }

    void WatchRegionCurve()
    {
      var doc = Doc;
      if (doc == null) return;
      if (_regionUnlinked) return;

      var region = _regionId != Guid.Empty ? doc.Objects.FindId(_regionId) : null;
      bool missing = region == null;
      if (missing != _regionWasMissing)
      {
        _regionWasMissing = missing;
        _regionSig = null;   // whatever reappears under this id is seen afresh
        if (missing && _crowdId != Guid.Empty)
          _regionLabel.Text = SavedRegionCurve() != null
            ? "Region curve missing — press Extract to put the saved copy back."
            : "Region curve missing and no saved copy.";
        else if (!missing)
          UpdateRegionLabel();
        UpdateEnabled();
      }
      if (missing) return;

      string sig = region.Geometry is Curve c ? Fingerprint(c) : ShapeOfBase(region.Geometry);
      // A null signature leaves the baseline as it is.
      if (sig == null) return;

      if (_regionSig == null) { _regionSig = sig; return; }   // first sight of it
      if (sig == _regionSig) return;

      _regionSig = sig;
      if (_crowdId != Guid.Empty) RequestRegen();
    }

    void WatchGuideCurve()
    {
      var doc = Doc;
      // No guide clears the fingerprint, so a guide set later starts from a baseline.
      if (doc == null || _guideId == Guid.Empty) { _guideSig = null; return; }
      var curve = doc.Objects.FindId(_guideId)?.Geometry as Curve;
      bool missing = curve == null;
      // Extract is offered only while the guide is gone, so the buttons follow it going and coming
      // back.
      if (missing != _guideWasMissing) { _guideWasMissing = missing; UpdateEnabled(); }
      if (missing) { _guideSig = null; return; }

      string sig = Fingerprint(curve);
      if (sig == null) return;
      if (_guideSig == null) { _guideSig = sig; return; }
      if (sig == _guideSig) return;

      _guideSig = sig;
      // Only a guide the panel already holds a copy of is refreshed from the edited curve.
      if (_guideCurve != null) _guideCurve = curve.DuplicateCurve();
      _guideStatus.Text = GuideDescription();
      if (_crowdId != Guid.Empty) RequestRegen();
    }

    void OnMappingChanged(object sender, RhinoDoc.TextureMappingEventArgs e)
    {
      // Mapping events from another document are ignored, and a null document counts as this one.
      if (e == null || e.Document == null || e.Document == Doc) _mappingTouched = true;
    }

    // The base's material and texture mapping: a change re-reads the base and rebuilds.
    void WatchBaseLayout(bool told)
    {
      var doc = Doc;
      // No base, or a base gone from the document, resets the baseline.
      if (doc == null || _base == null || _base.ObjectId == Guid.Empty) { _layoutSig = null; return; }
      var obj = doc.Objects.FindId(_base.ObjectId);
      if (obj == null) { _layoutSig = null; return; }

      string sig = BaseFingerprint(obj);
      // Without a mapping event, the first reading is a baseline and only a changed, non-null
      // signature acts. A mapping event forces the re-read even when the fingerprint matches.
      if (_layoutSig == null && !told) { _layoutSig = sig; return; }
      if (!told && (sig == null || sig == _layoutSig)) return;

      _layoutSig = sig;
      // A fresh BaseSurface replaces the old one; if none can be built, the old one drops its
      // cached UV mesh. The UV drape and sheet caches are cleared either way.
      var fresh = BaseSurface.FromObject(obj);
      if (fresh != null) _base = fresh;
      else _base.ForgetUvMesh();
      UvDrape.Forget();
      UvSheets.Forget();
      if (_crowdId != Guid.Empty && !_regionUnlinked) RequestRegen();
    }

    static string BaseFingerprint(RhinoObject obj) => CrowdEditor.BaseFingerprint(obj);

    static string ShapeOfBase(GeometryBase geometry) => CrowdEditor.ShapeOfBase(geometry);

    static string Fingerprint(Curve c) => CrowdEditor.CurveFingerprint(c);

    // --- Editing an existing crowd ---------------------------------------------

    bool TryAdoptSelectedCrowd()
    {
      var doc = Doc;
      // True means the selection is a crowd, whether adopted, already edited or without stored
      // settings, which stops OnIdle from also trying it as a region.
      if (doc == null) return false;
      var id = CrowdStore.CrowdFromSelection(doc);
      if (id == Guid.Empty) return false;
      if (id == _crowdId)
      {
        // Reselecting the crowd already edited only brings its handles back.
        _controls?.Show();
        if (_controls == null || !_controls.Active) UpdateViewportControls();
        return true;
      }
      var data = CrowdStore.Load(doc, id);
      if (data == null) return true;
      AdoptCrowd(id, data);
      return true;
    }

    void AdoptCrowd(Guid id, CrowdData data)
    {
      var doc = Doc;
      if (doc == null || data == null) return;

      _crowdId = id;
      // The stored base is read first; when the region is still present, SetRegion below builds
      // _base and _wholeBase again from it.
      _base = data.BaseId != Guid.Empty ? BaseSurface.FromObject(doc.Objects.FindId(data.BaseId)) : null;
      _layoutSig = null;   // the adopted base's fingerprint is seen afresh
      var regionObj = data.RegionId != Guid.Empty ? doc.Objects.FindId(data.RegionId) : null;
      if (regionObj != null) _wholeBase = CanBeWholeBase(regionObj);

      // Settings are loaded before arming, and SetRegion with chooseDefaultFit false keeps both
      // the crowd and those values.
      LoadSettings(data);
      _controlAnchor = data.ControlAnchor;
      _crowdRegion = data.RegionCurve;

      if (data.RegionId != Guid.Empty && doc.Objects.FindId(data.RegionId) != null)
      {
        if (data.RegionFaces != null && data.RegionFaces.Count > 0)
          SetFaceRegion(data.RegionId, data.RegionFaces, "from crowd", false);
        else
          SetRegion(data.RegionId, "from crowd", false);
        // SetRegion marks the region linked, so the stored unlinked state is put back after it.
        _regionUnlinked = data.RegionUnlinked;
        UpdateRegionLabel();
        UpdateEnabled();
      }
      else
      {
        _regionId = Guid.Empty;
        _regionSig = null;
        _regionUnlinked = data.RegionUnlinked;
        // The region is gone: the crowd is still adopted with nothing armed, and it is marked
        // missing so WatchRegionCurve does not announce it again.
        _regionWasMissing = true;
        _regionLabel.Text = _regionUnlinked
          ? "Region unlinked — the crowd stays as it is. Press Link to follow it again."
          : _crowdRegion != null
            ? "Region curve missing — press Extract to put the saved copy back."
            : "Region curve missing and no saved copy.";
        UpdateEnabled();
      }

      // Reapplied because arming may have rebuilt the lists and settled on a different pattern or
      // fit.
      RestoreArrangementChoice(data);
      int count = CrowdStore.FindMembers(doc, id).Count;
      SetStatus($"Editing crowd of {count} × '{data.ItemDisplay}'." + RegionDrifted(data));
      _controls?.Show();
      UpdateViewportControls();
    }

    // Said when the region curve in the document no longer matches the copy the crowd was built on.
    string RegionDrifted(CrowdData data)
    {
      // Only a curve region with a saved copy is checked. The two count as the same while the
      // largest sample distance is within the model tolerance, or SqrtEpsilon if that is larger.
      if (data == null || data.RegionId == Guid.Empty) return "";
      var doc = Doc;
      var geometry = doc?.Objects.FindId(data.RegionId)?.Geometry;
      if (geometry == null) return "";
      if (!(geometry is Curve now) || data.RegionCurve == null) return "";
      double apart = Apart(data.RegionCurve, now);
      double tolerance = Math.Max(doc.ModelAbsoluteTolerance, RhinoMath.SqrtEpsilon);
      if (apart <= tolerance) return "";
      return " Its region has been edited since the crowd was built — press Update to follow it.";
    }

    static double Apart(Curve one, Curve other)
    {
      // The larger of the two one-way distances is used, so a curve matching only part of the
      // other still counts as apart. Either curve absent gives infinity.
      if (one == null || other == null) return double.PositiveInfinity;
      return Math.Max(Strays(one, other), Strays(other, one));
    }

    // The furthest any of 33 evenly spaced samples of one curve lies from the other.
    static double Strays(Curve from, Curve to)
    {
      var domain = from.Domain;
      double worst = 0;
      for (int i = 0; i <= 32; i++)
      {
        // i/32 for i from 0 to 32 gives normalized parameters with both ends included; a failed
        // closest-point search makes the curves infinitely apart.
        var p = from.PointAt(domain.ParameterAt(i / 32.0));
        if (!to.ClosestPoint(p, out double t)) return double.PositiveInfinity;
        double d = p.DistanceTo(to.PointAt(t));
        if (d > worst) worst = d;
      }
      return worst;
    }

    void LoadSettings(CrowdData d)
    {
      ApplyArrangementSettings(d);
      // _loading is held while the stored library object is selected, so the tree selection does
      // not save preferences or request a rebuild.
      _loading = true;
      try { SelectByKey(d.ItemKey); }
      finally { _loading = false; }
      UpdateEnabled();
    }

    void ApplyArrangementSettings(CrowdData d)
    {
      if (d == null) return;
      // _adopting and _loading keep the field changes below from saving preferences or requesting
      // rebuilds. _adopting is a counter because ApplyPreferences wraps this call in its own
      // increment.
      _adopting++;
      _loading = true;
      try
      {
        if (ArrangementChoice.TryFromKey(d.ArrangementKey, out var pattern, out var fit))
        {
          _currentPattern = pattern;
          _currentFit = fit;
        }
        else
        {
          // A key that does not parse falls back to the stored pack mode with a Flat fit.
          _currentPattern = ArrangementChoice.FromPackMode(d.Mode);
          _currentFit = ArrangementFit.Flat;
        }
        _spacingX.Value = d.SpacingX;
        _spacingY.Value = d.SpacingY;
        _scale.Value = d.Scale;
        _offset.Value = d.Offset;
        _depth.Value = d.Depth;
        _rowDirection = d.RowDirection;
        _regionSeed = d.RegionSeed;
        _guideCurve = d.GuideCurve;
        _guideId = d.GuideId;
        _guideSig = null;
        int rotation = Array.IndexOf(RotationModes, d.Rotation);
        if (rotation >= 0) _rotationMode.SelectedIndex = rotation;
        _rotationAngle.Value = d.RotationAngle;
        _keepInside.Checked = d.KeepInside;
        _order.Value = d.Order;
        _fillGaps.Checked = d.FillGaps;
        _sizeToFit.Checked = d.SizeToFit;
        _attractorRefs.Clear();
        if (d.AttractorRefs != null) _attractorRefs.AddRange(d.AttractorRefs);
        _attractorSig = null;
        _attractorLock.Checked = d.AttractorLocked;
        // A zero or negative scale counts as unset: X falls back to 0.5, and Y and Z to X. Stored
        // values 0, 0, 2 load as 0.5, 0.5, 2.
        _attractorScaleX.Value = d.AttractorScaleX > 0 ? d.AttractorScaleX : DefaultAttractorScale;
        _attractorScaleY.Value = d.AttractorScaleY > 0 ? d.AttractorScaleY : _attractorScaleX.Value;
        _attractorScaleZ.Value = d.AttractorScaleZ > 0 ? d.AttractorScaleZ : _attractorScaleX.Value;
        _attractorReach.Value = d.AttractorReach;
        _deform.Checked = d.Deform;
        // An unset wrap tolerance takes the document's.
        _wrapTolerance.Value = d.WrapTolerance > 0 ? d.WrapTolerance : DocumentTolerance();
        // The loaded spacings become the ratio the lock keeps.
        RememberSpacingRatio();
        _seed = d.Seed;
      }
      finally
      {
        _loading = false;
      }
      // The lists and handles are refreshed after _loading drops but while _adopting still counts.
      try
      {
        RebuildPatternList();
        UpdateEnabled();
        _controls?.Refresh();
      }
      finally
      {
        _adopting--;
      }
    }

    void RestoreArrangementChoice(CrowdData d)
    {
      if (d == null) return;
      if (!ArrangementChoice.TryFromKey(d.ArrangementKey, out var pattern, out var fit)) return;
      // The lists are rebuilt only when the stored choice differs from the current one.
      if (_currentPattern == pattern && _currentFit == fit) return;
      _currentPattern = pattern;
      _currentFit = fit;
      RebuildPatternList();
    }
  }
}
