/*
 * Turns selections and button presses into region, guide and side settings, and turns those
 * settings into placed crowds. A region is armed through SetRegion, or through SetFaceRegion for
 * faces, and each either keeps the crowd being edited or lets it go, depending on whether the
 * region is that crowd's own. OnPopulate and RebuildCrowd both resolve the region, copy the panel
 * into a CrowdData with CurrentSettings, run Populator inside one undo record and save the
 * settings under the crowd id. Edits only call RequestRegen, which records a time that the idle
 * loop acts on after a delay.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using CrowdControl.Arrangement;
using CrowdControl.Library;
using CrowdControl.Population;

namespace CrowdControl.UI
{
  public partial class CrowdControlPanel
  {
    /// <summary>
    /// Distortion is a fraction, and Distorted prints it times 100, so this threshold reads as 30%.
    /// </summary>
    const double DistortionWorthSaying = 0.3;   // below this the layout is close to true

    // --- Arming the region -----------------------------------------------------

    void TryAutoArmRegion()
    {
      // Checked is a nullable bool, and only an explicit true arms a region; an indeterminate box
      // behaves as off.
      if (_autoDetect.Checked != true) return;
      var doc = Doc;
      if (doc == null) return;

      RhinoObject picked = null;
      int count = 0;
      foreach (var obj in doc.Objects.GetSelectedObjects(false, false))
      {
        // Counting stops at the second object: only zero, one or several matters, and picked holds
        // the first object found.
        if (++count > 1) break;
        picked = obj;
      }
      // With no whole object selected, selected faces are tried first; the plain label is shown
      // only when they do not arm a region.
      if (count == 0 && TryAutoArmFaces(doc)) return;
      if (count == 0) { UpdateRegionLabel(); return; }
      if (count > 1) { UpdateRegionLabel("several objects selected"); return; }

      var why = WhyUnusable(doc, picked);
      if (why != null) { UpdateRegionLabel(why); return; }

      // Re-selecting the region of an unlinked crowd counts as a request to link it again, so it
      // is armed afresh rather than skipped as unchanged.
      bool relink = _crowdId != Guid.Empty && _regionUnlinked;
      // The region already armed and selected again only refreshes the label, so the repeated idle
      // poll does not reset values.
      if (picked.Id == _regionId && !relink) { UpdateRegionLabel(); return; }
      SetRegion(picked.Id, "from selection");
    }

    static string WhyUnusable(RhinoDoc doc, RhinoObject obj)
    {
      // Returns null when the object can be a region, meaning any surface-type object or a closed
      // curve, and otherwise the reason shown in the label. Planarity is not checked here;
      // SetRegion handles non-planar curves.
      if (obj?.Geometry == null) return "selection has no geometry";
      if (CanBeWholeBase(obj)) return null;
      if (!(obj.Geometry is Curve curve)) return "selection is not a curve or a surface";
      if (!curve.IsClosed) return "curve is not closed";
      return null;
    }

    // Faces picked as sub-objects of one object arm a region of just those faces.
    bool TryAutoArmFaces(RhinoDoc doc)
    {
      // Faces selected on two different objects return false, so the caller falls back to the
      // plain label; faces on one object arm a region of just those faces.
      RhinoObject owner = null;
      var faces = new List<int>();
      var settings = new ObjectEnumeratorSettings
      {
        NormalObjects = true,
        LockedObjects = false,
        HiddenObjects = false,
        IncludeLights = false,
        IncludeGrips = false,
        DeletedObjects = false,
      };
      // Every normal, unlocked, visible object is scanned for selected sub-objects.
      foreach (var obj in doc.Objects.GetObjectList(settings))
      {
        var picks = obj?.GetSelectedSubObjects();
        if (picks == null || picks.Length == 0) continue;
        foreach (var pick in picks)
        {
          if (!IsFacePick(pick)) continue;
          // FaceMap.PositionOf turns the component into a face position; a negative result is not
          // a usable face and is skipped.
          int face = FaceMap.PositionOf(obj.Geometry, pick);
          if (face < 0) continue;
          if (owner == null) owner = obj;
          else if (owner.Id != obj.Id) return false;
          faces.Add(face);
        }
      }
      if (owner == null || faces.Count == 0) return false;
      // The owner must still be a surface-type object, since only those can be a region by faces.
      if (!CanBeWholeBase(owner)) return false;

      // Sorting makes the comparison below independent of the order the faces were picked in.
      faces.Sort();
      // The same faces of the already-armed object only refresh the label, so an unchanged
      // selection polled again does not reset values.
      if (owner.Id == _regionId && ByFaces && Same(faces, _regionFaces))
      {
        UpdateRegionLabel();
        return true;
      }
      SetFaceRegion(owner.Id, faces, "from selection", true);
      return true;
    }

    static bool Same(List<int> a, List<int> b)
    {
      // Compares element by element, so both lists must be sorted for equal sets to match: [1,3]
      // and [3,1] compare unequal.
      if (a.Count != b.Count) return false;
      for (int i = 0; i < a.Count; i++)
        if (a[i] != b[i]) return false;
      return true;
    }

    /// <summary>
    /// A face component of a Brep, SubD or mesh counts as a face pick; edges, vertices and whole
    /// objects do not.
    /// </summary>
    static bool IsFacePick(ComponentIndex component) =>
      component.ComponentIndexType == ComponentIndexType.BrepFace
      || component.ComponentIndexType == ComponentIndexType.SubdFace
      || component.ComponentIndexType == ComponentIndexType.MeshFace;

    static bool CanBeWholeBase(RhinoObject obj)
    {
      // Object types that can be filled whole or by faces. Curves and every other type give false,
      // and so does a null object.
      switch (obj?.ObjectType)
      {
        case ObjectType.Surface:
        case ObjectType.Brep:
        case ObjectType.Mesh:
        case ObjectType.SubD:
        case ObjectType.Extrusion:
          return true;
        default:
          return false;
      }
    }

    /// <summary>
    /// The two-argument form is always the user's choice, so it starts from the default fit and
    /// values.
    /// </summary>
    void SetRegion(Guid id, string how) => SetRegion(id, how, true);

    void SetFaceRegion(Guid id, IReadOnlyList<int> faces, string how, bool chooseDefaultFit = true)
    {
      var doc = Doc;
      // No document, no id or no faces does nothing at all: the current region and its label are
      // left as they were.
      if (doc == null || id == Guid.Empty || faces == null || faces.Count == 0) return;
      var obj = doc.Objects.FindId(id);
      if (obj == null || !CanBeWholeBase(obj))
      {
        SetStatus("That object's faces cannot be used as a region.");
        return;
      }
      // The whole object is armed first, and SetRegion clears _regionFaces. Only then are the
      // faces added back, so the order of these steps cannot be swapped.
      SetRegion(id, how, chooseDefaultFit);
      // An object that could not be meshed leaves the region unarmed, with SetRegion's label
      // saying why.
      if (_base == null) return;
      _regionFaces.AddRange(faces);
      // The object is narrowed to its faces, so it no longer counts as a whole base, and the label
      // and pattern list follow the face count.
      _wholeBase = false;
      UpdateRegionLabel();
      RebuildPatternList();
      UpdateEnabled();
    }

    // Arms a region. A new region that is not the edited crowd's own lets go of that crowd and,
    // when it is the user's choice, starts from the default values.
    void SetRegion(Guid id, string how, bool chooseDefaultFit)
    {
      // Faces are cleared on every arming; SetFaceRegion adds its list back after this returns.
      _regionFaces.Clear();
      bool keepCrowd = false;
      if (_crowdId != Guid.Empty && id != Guid.Empty)
      {
        var data = CrowdStore.Load(Doc, _crowdId);
        // An unlinked crowd re-armed by the user's choice is let go. For example, RegionId equal
        // to id with RegionUnlinked true and chooseDefaultFit true gives keepCrowd false, so
        // _crowdId is cleared and the next Populate places a separate crowd.
        bool relinking = chooseDefaultFit && data != null && data.RegionUnlinked;
        keepCrowd = data != null && data.RegionId == id && !relinking;
        if (!keepCrowd)
        {
          _crowdId = Guid.Empty;
          _crowdRegion = null;
        }
      }
      // Values reset only when the user chose a region that is not the edited crowd's own.
      // Adopting a crowd passes false, which keeps the values just loaded.
      if (chooseDefaultFit && !keepCrowd) ResetValueSettings();
      // The seed marks a side of the old region's closed base, so any region the user chooses
      // drops it.
      if (chooseDefaultFit) _regionSeed = Point3d.Unset;

      _base = null;
      _wholeBase = false;
      var obj = id != Guid.Empty ? Doc?.Objects.FindId(id) : null;
      if (obj != null && CanBeWholeBase(obj))
      {
        // A surface-type object is itself the base and is filled whole; a null from FromObject
        // means it could not be meshed, and the region is disarmed.
        _base = BaseSurface.FromObject(obj);
        if (_base == null)
        {
          _regionId = Guid.Empty;
          _regionHow = "";
          _regionSig = null;
          _regionLabel.Text = "No region — that object could not be meshed.";
          UpdateEnabled();
          return;
        }
        _wholeBase = true;
        if (chooseDefaultFit)
        {
          // Whole objects start on the Wrapped fit, then switch to the Grid pattern if the base is
          // a revolve whose radius varies.
          _currentFit = ArrangementFit.Wrapped;
          PreferGridOnRevolve();
        }
      }
      else if (obj?.Geometry is Curve curve)
      {
        var doc = Doc;
        bool planar = curve.IsPlanar(doc.ModelAbsoluteTolerance);
        // A non-planar curve must have a base to drape over and fails without one. A planar curve
        // takes the found base only if its gap to it is within the base's on-surface allowance;
        // otherwise _base stays null and it is filled flat.
        var found = BaseSurface.FindFor(doc, curve, id, out var why, out var gap);
        if (!planar)
        {
          _base = found;
          if (_base == null)
          {
            _regionId = Guid.Empty;
            _regionHow = "";
            _regionSig = null;
            _regionLabel.Text = "No region — " + why;
            UpdateEnabled();
            return;
          }
        }
        else if (found != null && gap <= found.OnSurfaceAllowance(doc.ModelAbsoluteTolerance))
        {
          _base = found;
        }
        if (chooseDefaultFit && _base != null)
        {
          // The fit is chosen from how curved the base is near 24 samples of the curve, within a
          // quarter of the curve's bounding-box diagonal: a box from (0,0,0) to (40,30,0) has a
          // diagonal of 50 and gives a reach of 12.5.
          var samples = BaseSurface.SamplePoints(curve, 24);
          var box = curve.GetBoundingBox(true);
          double reach = box.IsValid ? 0.25 * box.Min.DistanceTo(box.Max) : 0;
          _currentFit = _base.IsCurvedNear(samples, reach) ? ArrangementFit.Wrapped : ArrangementFit.Flat;
          PreferGridOnRevolve();
        }
      }

      // Every successful path reaches here, including an id with no object. Clearing _regionSig
      // makes the watcher take a fresh baseline, and the region counts as linked and present
      // again.
      _regionId = id;
      _regionHow = how;
      _regionSig = null;
      _regionUnlinked = false;
      _regionWasMissing = false;
      UpdateRegionLabel();
      RebuildPatternList();
      UpdateEnabled();
      UpdateViewportControls();
    }

    // A revolved base whose radius varies is filled best by the grid.
    void PreferGridOnRevolve()
    {
      if (_base == null) return;
      // No revolve found, or one with a constant radius, leaves the pattern as it was.
      if (!RevolveFit.TryFind(_base.Exact, Doc?.ModelAbsoluteTolerance ?? 0, out var revolved)) return;
      if (!RevolveFit.RadiusVaries(revolved)) return;
      _currentPattern = ArrangementPattern.Grid;
    }

    static string Article(string word) =>
      string.IsNullOrEmpty(word) || "aeiou".IndexOf(char.ToLowerInvariant(word[0])) < 0 ? "a" : "an";

    string BaseDescription()
    {
      // The name comes from the base object's type in the document; with no base, or a base no
      // longer there, it falls back to "object".
      var obj = _base == null ? null : Doc?.Objects.FindId(_base.ObjectId);
      switch (obj?.ObjectType)
      {
        case ObjectType.Brep: return "polysurface";
        case ObjectType.Surface: return "surface";
        case ObjectType.SubD: return "SubD";
        case ObjectType.Mesh: return "mesh";
        case ObjectType.Extrusion: return "extrusion";
        default: return "object";
      }
    }

    void UpdateRegionLabel(string rejectReason = null)
    {
      bool armed = _regionId != Guid.Empty;
      // Unlinked and missing states take precedence over the armed description. rejectReason is a
      // selection that was not used, added to the armed label or shown as the reason nothing is
      // armed.
      if (_regionUnlinked)
      {
        _regionLabel.Text = "Region unlinked — the crowd stays as it is. Press Link to follow it again.";
        return;
      }
      if (armed && Doc != null && Doc.Objects.FindId(_regionId) == null)
      {
        _regionLabel.Text = "Region curve is missing from the document.";
        return;
      }

      // Faces come first, then a whole base, then a curve on a base; a plain planar curve has no
      // base. For example, two faces of a Brep read "2 faces of a polysurface".
      string kind = ByFaces
        ? $"{_regionFaces.Count} face{(_regionFaces.Count == 1 ? "" : "s")} of {Article(BaseDescription())} {BaseDescription()}"
        : _wholeBase
          ? "whole " + BaseDescription()
          : _base != null
            ? "3-D region on " + Article(BaseDescription()) + " " + BaseDescription()
            : "closed planar curve";

      if (armed)
      {
        _regionLabel.Text = rejectReason != null
          ? $"Region: {kind} ✓ ({_regionHow}) — ignoring selection: {rejectReason}"
          : $"Region: {kind} ✓ ({_regionHow})";
        return;
      }
      _regionLabel.Text = rejectReason == null
        ? "No region — select a closed curve, or a surface/SubD/mesh to fill entirely."
        : "No region — " + rejectReason + ".";
    }

    void OnPickRegion()
    {
      if (Doc == null) { SetStatus("No active document."); return; }

      using (var go = new GetObject())
      {
        go.SetCommandPrompt("Select a closed curve to fill, an object to fill entirely, or faces of one to fill just those");
        // The custom filter accepts closed curves, face components and whole surface-type objects,
        // so open curves are refused at pick time.
        go.GeometryFilter = ObjectType.Curve | ObjectType.Surface | ObjectType.Brep | ObjectType.Mesh | ObjectType.SubD | ObjectType.Extrusion;
        go.SubObjectSelect = true;
        go.EnablePreSelect(true, true);
        go.SetCustomGeometryFilter((rhObj, geo, ci) =>
        {
          if (geo is Curve curve && curve.IsClosed) return true;
          if (IsFacePick(ci)) return true;
          return CanBeWholeBase(rhObj);
        });
        // GetMultiple(1, 0) asks for at least one object with no upper limit.
        if (go.GetMultiple(1, 0) != GetResult.Object)
        {
          SetStatus("Region pick cancelled.");
          return;
        }

        var faces = new List<int>();
        Guid owner = Guid.Empty;
        // Face picks are gathered across everything picked; when any face was picked, whole
        // objects and curves in the same pick are ignored.
        for (int i = 0; i < go.ObjectCount; i++)
        {
          var pick = go.Object(i);
          if (!IsFacePick(pick.GeometryComponentIndex)) continue;
          int face = FaceMap.PositionOf(pick.Object()?.Geometry, pick.GeometryComponentIndex);
          if (face < 0) continue;
          if (owner == Guid.Empty) owner = pick.ObjectId;
          else if (owner != pick.ObjectId)
          {
            SetStatus("Those faces are on different objects. A region is faces of one object.");
            return;
          }
          faces.Add(face);
        }
        if (faces.Count > 0)
        {
          // Sorted as the auto-arm sorts them, so the faces left selected compare as the same region.
          faces.Sort();
          SetFaceRegion(owner, faces, "picked", true);
          return;
        }
        // With no faces, the first picked item is armed as the whole region and any others are
        // ignored.
        SetRegion(go.Object(0).ObjectId, "picked");
      }
    }

    void OnExtractRegion()
    {
      var doc = Doc;
      if (doc == null) { SetStatus("No active document."); return; }

      var data = _crowdId != Guid.Empty ? CrowdStore.Load(doc, _crowdId) : null;
      // The stored crowd's curve is preferred, and _crowdRegion covers a crowd whose record cannot
      // be loaded.
      var curve = data?.RegionCurve ?? _crowdRegion;
      if (curve == null) { SetStatus("No saved region curve to extract."); return; }

      // Adding the curve is its own undo step, and EndUndoRecord runs even if AddCurve throws.
      uint undo = doc.BeginUndoRecord("Crowd Control: extract region curve");
      Guid added;
      try { added = doc.Objects.AddCurve(curve); }
      finally { doc.EndUndoRecord(undo); }
      if (added == Guid.Empty) { SetStatus("Could not add the region curve."); return; }

      if (data != null)
      {
        // The crowd's record is pointed at the new curve, so its region id resolves again on later
        // rebuilds.
        data.RegionId = added;
        CrowdStore.Save(doc, data);
      }
      _crowdRegion = curve;
      // The crowd's own region comes back, so its fit, seed and values are kept.
      SetRegion(added, "extracted", false);
      doc.Views.Redraw();
      SetStatus("Region curve restored from the crowd.");
    }

    void OnUnlinkRegion()
    {
      var doc = Doc;
      if (doc == null) { SetStatus("No active document."); return; }

      // One button both unlinks and links. Linking again drops the region fingerprint, so the
      // curve as it is now becomes the baseline instead of causing a rebuild at once.
      _regionUnlinked = !_regionUnlinked;
      if (!_regionUnlinked) _regionSig = null;
      // The flag is also written to the crowd's record, so AdoptCrowd restores it later.
      if (_crowdId != Guid.Empty)
      {
        var data = CrowdStore.Load(doc, _crowdId);
        if (data != null)
        {
          data.RegionUnlinked = _regionUnlinked;
          CrowdStore.Save(doc, data);
        }
      }
      UpdateRegionLabel();
      UpdateEnabled();
      SetStatus(_regionUnlinked
        ? "Region unlinked — the crowd will not follow it. Populate still rebuilds when pressed."
        : "Region linked again — the crowd follows it from where it stands now.");
    }

    void OnExtractGuide()
    {
      var doc = Doc;
      if (doc == null) { SetStatus("No active document."); return; }

      var curve = SavedGuideCurve();
      if (curve == null) { SetStatus("No saved guide curve to extract."); return; }

      uint undo = doc.BeginUndoRecord("Crowd Control: extract guide curve");
      Guid added;
      try { added = doc.Objects.AddCurve(curve); }
      finally { doc.EndUndoRecord(undo); }
      if (added == Guid.Empty) { SetStatus("Could not add the guide curve."); return; }

      // The panel keeps its own duplicate of the curve; WatchGuideCurve replaces it when the
      // document curve changes.
      _guideCurve = curve.DuplicateCurve();
      _guideId = added;
      // A null fingerprint makes the restored curve's first reading the baseline.
      _guideSig = null;
      if (_crowdId != Guid.Empty)
      {
        var data = CrowdStore.Load(doc, _crowdId);
        if (data != null)
        {
          data.GuideId = added;
          data.GuideCurve = _guideCurve;
          CrowdStore.Save(doc, data);
        }
      }
      UpdateArrangementControls();
      UpdateEnabled();
      doc.Views.Redraw();
      SetStatus("Guide curve restored from the crowd.");
    }

    Curve SavedGuideCurve()
    {
      // The panel's copy is used first, then the stored crowd's; the result is null when there is
      // neither.
      if (_guideCurve != null) return _guideCurve;
      if (_crowdId == Guid.Empty || Doc == null) return null;
      return CrowdStore.Load(Doc, _crowdId)?.GuideCurve;
    }

    Curve ResolveRegion(RhinoDoc doc, Guid regionId, out string error) =>
      CrowdEditor.ResolveRegion(doc, regionId, _wholeBase || ByFaces, _crowdRegion, out error);

    void OnSetGuideCurve()
    {
      var choice = CrowdPicks.Guide(Doc);
      SetStatus(choice.Message);
      if (!choice.Chosen) return;

      // _dirty is cleared so any selection change made during the pick is not taken as a region to
      // arm.
      _dirty = false;
      _guideSig = null;
      // Automatic clears the direction, the curve and its id so the arrangement chooses the rows
      // again; a pick stores all three.
      if (choice.Automatic)
      {
        _rowDirection = Vector3d.Unset;
        _guideCurve = null;
        _guideId = Guid.Empty;
      }
      else
      {
        _guideId = choice.ObjectId;
        _guideCurve = choice.Curve;
        _rowDirection = choice.Direction;
      }
      UpdateArrangementControls();
      RequestRegen();
    }

    void OnSetRegionSeed()
    {
      var choice = CrowdPicks.Side(Doc, _base);
      SetStatus(choice.Message);
      if (!choice.Chosen) return;
      // Automatic puts the seed back to Unset, which the Side row shows as "Automatic".
      _regionSeed = choice.Automatic ? Point3d.Unset : choice.Seed;
      UpdateArrangementControls();
      RequestRegen();
    }

    // --- Placing ---------------------------------------------------------------

    CrowdData CurrentSettings(Guid crowdId, string itemKey, Guid regionId, Curve regionCurve)
    {
      // Every panel value goes into one CrowdData. The lists are copied, so later panel edits do
      // not change a saved record. Keep inside treats an indeterminate box as on and Fill gaps
      // treats it as off, and SpacingY takes X under Random.
      var arrangement = CurrentArrangement;
      var mode = ArrangementChoice.ToPackMode(_currentPattern);
      return new CrowdData
      {
        CrowdId = crowdId,
        ItemKey = itemKey,
        ArrangementKey = arrangement.Key,
        Offset = _offset.Value,
        Depth = _depth.Value,
        RowDirection = _rowDirection,
        RegionSeed = _regionSeed,
        GuideCurve = _guideCurve,
        GuideId = _guideId,
        ControlAnchor = _controlAnchor,
        BaseId = _base?.ObjectId ?? Guid.Empty,
        Mode = mode,
        SpacingX = _spacingX.Value,
        SpacingY = EffectiveSpacingY,
        Scale = _scale.Value,
        Rotation = CurrentRotation,
        RotationAngle = _rotationAngle.Value,
        Seed = _seed,
        KeepInside = _keepInside.Checked != false,
        Order = _order.Value,
        FillGaps = _fillGaps.Checked == true,
        SizeToFit = SizeToFitWanted,
        AttractorRefs = new List<AttractorRef>(_attractorRefs),
        AttractorScaleX = _attractorScaleX.Value,
        AttractorScaleY = _attractorScaleY.Value,
        AttractorScaleZ = _attractorScaleZ.Value,
        AttractorLocked = _attractorLock.Checked,
        AttractorReach = _attractorReach.Value,
        Deform = DeformWanted,
        WrapTolerance = _wrapTolerance.Value,
        WholeBase = _wholeBase,
        RegionFaces = new List<int>(_regionFaces),
        RegionUnlinked = _regionUnlinked,
        RegionId = regionId,
        RegionCurve = regionCurve,
      };
    }

    void OnPopulate()
    {
      // Ignored while a placement is already under way.
      if (_applying) return;
      var doc = Doc;
      if (doc == null) { SetStatus("No active document."); return; }
      var item = SelectedItem;
      if (item == null) { SetStatus("Select a library object."); return; }

      var region = ResolveRegion(doc, _regionId, out var error);
      // The && binds tighter than ||, so this reads (neither whole nor faces) or an error: a null
      // curve is acceptable only for a whole-object or face region that reported no error.
      if (region == null && (!_wholeBase && !ByFaces || error != null))
      {
        SetStatus(error);
        return;
      }

      // The crowd being edited is replaced in place when it is the same region and object.
      var existing = _crowdId != Guid.Empty && !_regionUnlinked ? CrowdStore.Load(doc, _crowdId) : null;
      // sameCrowd needs both the region id and the library key to match, the key compared ignoring
      // case. An unlinked crowd is never loaded here, so populating it passes no members to
      // replace.
      bool sameCrowd = existing != null && existing.RegionId == _regionId
        && string.Equals(existing.ItemKey, item.Key, StringComparison.OrdinalIgnoreCase);
      // A crowd placed as a new one always starts linked.
      if (!sameCrowd) _regionUnlinked = false;
      var replace = sameCrowd ? CrowdStore.FindMembers(doc, _crowdId) : null;

      // The base is refreshed from the document before placing; CrowdEditor.BaseFor returning null
      // keeps the current one.
      if (_base != null) EnsureBase(doc, _base.ObjectId);
      // The settings carry an empty crowd id; the real id comes from the result and is written
      // into them before saving.
      var settings = CurrentSettings(Guid.Empty, item.Key, _regionId, region);

      // Placement and the save of the settings share one undo record, closed in finally even on
      // failure or an early return.
      uint undo = BeginCrowdUndo(doc, "populate with " + item.Name);
      PopulateResult result;
      try
      {
        result = Run(doc, region, item, settings, replace, sameCrowd ? _crowdId : Guid.Empty);
        if (!result.Ok)
        {
          SetStatus(result.Error);
          return;
        }
        _crowdId = result.CrowdId;
        _crowdRegion = region;
        settings.CrowdId = _crowdId;
        // Deform is read again after Run, because a cancelled run unticks the deform box.
        settings.Deform = DeformWanted;
        CrowdStore.Save(doc, settings);
      }
      finally
      {
        EndCrowdUndo(doc, undo);
      }

      UpdateEnabled();
      // Wrapped, Distorted and the match note are each empty unless they have something to say.
      SetStatus($"{(sameCrowd ? "Updated" : "Placed")} {result.Count} × '{item.Name}'."
        + Wrapped(result.Count, result.Torn) + Distorted(result.Distortion, result.Banded) + TakeMatchNote());
      UpdateViewportControls();
    }

    void OnUpdateObject()
    {
      if (_crowdId == Guid.Empty)
      {
        SetStatus("No crowd being edited — select a crowd's members first, or press Populate.");
        return;
      }
      var item = SelectedItem;
      if (item == null) { SetStatus("Select a library object to change to."); return; }
      RebuildCrowd(item);
    }

    /// <summary>
    /// A banded fill on a revolved shape gets its own note whatever the distortion. Otherwise 0.42
    /// prints "42% out of true", and anything under 0.3 adds nothing.
    /// </summary>
    static string Distorted(double distortion, bool banded)
    {
      if (banded) return " Revolved shapes are filled in rings, evenly from end to end.";
      if (distortion < DistortionWorthSaying) return "";
      return $" The layout is {distortion * 100:0}% out of true, so spacing is uneven however it is set —"
        + " a box mapping, an unwrap, or the Wrapped fit will do better.";
    }

    string Wrapped(int count, int torn = 0)
    {
      // Empty unless deforming is wanted and a base exists. Timing, core count and tolerance come
      // from Deformer.LastCost, the latest wrap's cost, followed by a note on any members left
      // rigid.
      if (!DeformWanted) return "";
      string tears = torn > 0 ? $" {torn} left rigid where the UV layout tears across them." : "";
      var cost = Deformer.LastCost;
      if (cost == null) return " Wrapped onto the surface." + tears;
      string spent = cost.Threads > 1
        ? $" Wrapped in {cost.Spell(count)} on {cost.Threads} cores ({cost.Each:0.#} ms a member, to {cost.Tolerance:0.####})."
        : $" Wrapped in {cost.Spell(count)} on one core ({cost.Each:0.#} ms a member, to {cost.Tolerance:0.####}).";
      return spent + Became(cost.Converted) + tears;
    }

    static string Became(Conversion converted)
    {
      // Explains any conversion the wrap needed; Conversion values not listed here add nothing.
      switch (converted)
      {
        case Conversion.Polysurfaces:
          return " The object had to become polysurfaces to deform.";
        case Conversion.Meshes:
          return " The object had to become meshes to deform — Rhino cannot morph it as it is drawn.";
        case Conversion.MeshesForPole:
          return " The object had to become meshes to deform: it has a pole on an edge, which a deform cannot refit without distorting the member's outline. Trim the pole off and the members stay polysurfaces.";
        default:
          return "";
      }
    }

    // Copies another crowd's settings, picked by one of its members.
    void OnMatchSettings()
    {
      var doc = Doc;
      if (doc == null) { SetStatus("No active document."); return; }

      Guid source;
      // _applying is held so the pick's selection events do not set _dirty, and _dirty is cleared
      // afterwards for the same reason.
      _applying = true;
      try
      {
        using (var go = new GetObject())
        {
          go.SetCommandPrompt("Select a member of the crowd whose settings to match");
          go.SubObjectSelect = false;
          go.EnablePreSelect(false, true);
          // Only objects carrying the crowd user string can be picked.
          go.SetCustomGeometryFilter((rhObj, geo, ci) =>
            rhObj != null && !string.IsNullOrEmpty(rhObj.Attributes.GetUserString(CrowdStore.CrowdKey)));
          if (go.Get() != GetResult.Object)
          {
            SetStatus("Match cancelled.");
            return;
          }
          var member = go.Object(0).Object();
          // The stamped string must parse as a Guid; one that does not is reported as not part of
          // a crowd.
          if (!Guid.TryParse(member?.Attributes.GetUserString(CrowdStore.CrowdKey), out source))
          {
            SetStatus("That object isn't part of a crowd.");
            return;
          }
          // The source member is deselected, so the selection does not point at the source crowd
          // when the panel next polls it.
          member.Select(false);
          doc.Views.Redraw();
        }
      }
      finally
      {
        _applying = false;
        _dirty = false;
      }

      if (source == _crowdId) { SetStatus("That's the same crowd — nothing to match."); return; }
      var data = CrowdStore.Load(doc, source);
      if (data == null) { SetStatus("No stored settings found for that crowd."); return; }

      // The key is parsed before applying, because ApplyArrangementSettings rebuilds the lists and
      // may settle on a different pattern or fit for this region; Unmatched compares the two.
      bool keyed = ArrangementChoice.TryFromKey(data.ArrangementKey, out var wantPattern, out var wantFit);
      ApplyArrangementSettings(data);
      string note = Unmatched(data, keyed, wantPattern, wantFit);
      // With no crowd being edited, the settings wait in the panel. Otherwise the note is held in
      // _matchNote until the rebuild's status picks it up through TakeMatchNote.
      if (_crowdId == Guid.Empty)
      {
        SetStatus("Matched settings from '" + data.ItemDisplay + "' — press Populate to use them." + note);
        return;
      }
      _matchNote = note;
      RequestRegen();
      SetStatus("Matched settings from the '" + data.ItemDisplay + "' crowd." + note);
    }

    string TakeMatchNote()
    {
      // Returns the pending note once and clears it, so it shows only in the next placement's
      // status.
      string note = _matchNote;
      _matchNote = null;
      return note ?? "";
    }

    // What the copied settings asked for that this region cannot take.
    string Unmatched(CrowdData source, bool keyed, ArrangementPattern wantPattern, ArrangementFit wantFit)
    {
      if (source == null) return "";
      var missed = new List<string>();
      // The pattern is checked before the fit; when the pattern could not be matched, the fit is
      // not reported.
      if (keyed)
      {
        if (_currentPattern != wantPattern)
          missed.Add("pattern (" + ArrangementChoice.PatternLabel(wantPattern, false) + ")");
        else if (ArrangementChoice.TakesFit(wantPattern) && _currentFit != wantFit)
          missed.Add("fit (" + ArrangementChoice.FitLabel(wantFit, false) + ")");
      }
      if (source.Deform && !DeformApplies) missed.Add("deform to surface");
      // Depth counts as set only beyond 1e-9, and only a region with a base takes it.
      if (Math.Abs(source.Depth) > 1e-9 && _base == null) missed.Add("depth");
      if (source.FillGaps && !DivergenceApplies) missed.Add("fill gaps");
      if (source.GuideCurve != null && !GuideApplies) missed.Add("guide curve");
      if (source.RegionSeed.IsValid && !SideApplies) missed.Add("side to fill");
      if (missed.Count == 0) return "";
      // For example, a missed depth and guide give " Could not match depth, guide curve — this
      // region does not take them."
      return " Could not match " + string.Join(", ", missed) + " — this region does not take " + (missed.Count > 1 ? "them." : "it.");
    }

    // --- Rebuilding --------------------------------------------------------------

    void RequestRegen()
    {
      // Does nothing while loading or with no crowd, and an unlinked crowd gets a status line
      // instead. Otherwise it only records the time: OnIdle rebuilds once RegenDelayMs has passed
      // since the latest request, so a burst of edits becomes one rebuild.
      if (_loading) return;
      if (_crowdId == Guid.Empty) return;
      if (_regionUnlinked)
      {
        SetStatus("Region unlinked — the crowd stays as it is. Press Link to follow the region again, or Update to rebuild it now with these settings.");
        return;
      }
      _regenPending = true;
      _regenTick = Environment.TickCount;
    }

    /// <summary>
    /// Rebuilding with no swap keeps the crowd's stored library object.
    /// </summary>
    void RegeneratePopulation() => RebuildCrowd(null);

    // Rebuilds the crowd being edited with the current settings, optionally with another object.
    bool RebuildCrowd(LibraryItem swapTo)
    {
      if (_crowdId == Guid.Empty) return false;
      // While a placement is running, the request is deferred through RequestRegen and false is
      // returned.
      if (_applying)
      {
        RequestRegen();
        return false;
      }
      var doc = Doc;
      if (doc == null) return false;

      var data = CrowdStore.Load(doc, _crowdId);
      var item = swapTo;
      // Without a swap, the item comes from the stored key, falling back to the library selection;
      // a key no longer in the library leaves the crowd untouched.
      if (item == null)
      {
        var key = data?.ItemKey ?? SelectedItem?.Key;
        item = key != null ? Lib?.FindByKey(key) : null;
        if (item == null)
        {
          SetStatus("'" + LibraryManager.NameFromKey(key) + "' is no longer in the library — crowd left as is.");
          return false;
        }
      }

      // The stored region id wins over the panel's. For a curve region that no longer resolves,
      // the stored curve or the panel's copy is used instead, so a crowd whose region curve was
      // deleted can still be rebuilt.
      var regionId = data?.RegionId ?? _regionId;
      var region = ResolveRegion(doc, regionId, out var error);
      if (region == null && !_wholeBase && !ByFaces) region = data?.RegionCurve ?? _crowdRegion;
      if (region == null && (!_wholeBase && !ByFaces || error != null))
      {
        SetStatus(string.IsNullOrEmpty(error)
          ? "That crowd has no region to rebuild against. Crowd left as is."
          : error + " Crowd left as is.");
        return false;
      }

      var members = CrowdStore.FindMembers(doc, _crowdId);
      // A rebuild only replaces existing members; with none left it stops and asks for Populate.
      if (members.Count == 0)
      {
        SetStatus("That crowd's members are gone — press Populate to rebuild it.");
        return false;
      }

      if (data != null && data.BaseId != Guid.Empty) EnsureBase(doc, data.BaseId);
      // Without a base only a planar region can be filled, so a non-planar one means the base
      // object is gone.
      if (_base == null && !region.IsPlanar(doc.ModelAbsoluteTolerance))
      {
        SetStatus("This crowd's base object is missing — crowd left as is.");
        return false;
      }

      var settings = CurrentSettings(_crowdId, item.Key, regionId, region);
      uint undo = BeginCrowdUndo(doc, "update with " + item.Name);
      PopulateResult result;
      try
      {
        result = Run(doc, region, item, settings, members, _crowdId);
        if (!result.Ok)
        {
          SetStatus(result.Error);
          return false;
        }
        settings.Deform = DeformWanted;
        CrowdStore.Save(doc, settings);
      }
      finally
      {
        EndCrowdUndo(doc, undo);
      }

      UpdateEnabled();
      // The status says "Changed" only when a swap really moved the crowd to a different key.
      bool changed = swapTo != null && !string.Equals(data?.ItemKey, item.Key, StringComparison.OrdinalIgnoreCase);
      string tail = Wrapped(result.Count, result.Torn) + Distorted(result.Distortion, result.Banded) + TakeMatchNote();
      SetStatus(changed
        ? $"Changed crowd to {result.Count} × '{item.Name}'." + tail
        : $"Updated {result.Count} × '{item.Name}'." + tail);
      return true;
    }

    void EnsureBase(RhinoDoc doc, Guid baseId)
    {
      // A base found in the document replaces _base; a null result leaves the current one.
      var found = CrowdEditor.BaseFor(doc, baseId, _base);
      if (found != null) _base = found;
    }

    // Places the members, showing progress and stopping if Escape is pressed.
    PopulateResult Run(RhinoDoc doc, Curve region, LibraryItem item, CrowdData settings, IReadOnlyList<Guid> replace, Guid crowdId)
    {
      // Progress goes to the Meter, and Cancelled reports whether Escape has been pressed.
      var arrangement = CrowdEditor.Arrangement(settings);
      var options = CrowdEditor.Options(doc, settings, _base, replace, crowdId);
      options.Progress = Report;
      // _applying covers the whole run and is cleared together with _dirty afterwards, so document
      // events raised by the placement are ignored and its selection changes are not polled.
      _applying = true;
      using (new Meter("Crowd Control"))
      using (var escape = new Escape())
      {
        options.Cancelled = () => escape.Pressed;
        try
        {
          var result = Populator.Populate(doc, region, item, arrangement, options);
          // Untick holds _loading, so a cancelled run clears Deform without asking for
          // confirmation and without requesting a rebuild.
          if (result.Cancelled) Untick(_deform);
          return result;
        }
        finally
        {
          _applying = false;
          _dirty = false;
        }
      }
    }

    static void Report(string stage, double fraction) => Meter.Show(stage, fraction);

    static uint BeginCrowdUndo(RhinoDoc doc, string description)
    {
      // Returns 0 when there is no document or starting the record throws; EndCrowdUndo treats 0
      // as nothing to close. All exceptions are swallowed, so undo bookkeeping cannot interrupt a
      // placement.
      try { return doc?.BeginUndoRecord("Crowd Control: " + description) ?? 0; }
      catch { return 0; }
    }

    static void EndCrowdUndo(RhinoDoc doc, uint serialNumber)
    {
      if (serialNumber == 0) return;
      try { doc?.EndUndoRecord(serialNumber); }
      catch { }
    }
  }
}
