using System;
using System.Collections.Generic;
using System.Linq;
using CrowdControl.Arrangement;
using CrowdControl.Population;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;

namespace CrowdControl.UI
{
    public sealed class CrowdHandles
    {
        private static CrowdHandles _shared;
        private static readonly ControlSettings Fallback = new ControlSettings();

        /// <summary>
        /// Created lazily on first use and shared by every caller; the constructor wires the
        /// viewport controls to this one instance.
        /// </summary>
        public static CrowdHandles Shared => _shared ?? (_shared = new CrowdHandles());

        private CrowdHandles()
        {
            Controls = new ViewportControls(Settings, new Values(this));
            Controls.Commands = BadgeCommands;
            Controls.ToolCommands = ToolCommands;
            Controls.AnchorMoved += (s, anchor) => RememberAnchor(anchor);
        }

        public ViewportControls Controls { get; }

        /// <summary>
        /// Falls back to a private settings object when the plugin is not loaded yet, so steps can
        /// still be read and set.
        /// </summary>
        private static ControlSettings Settings => CrowdControlPlugin.Instance?.ControlSettings ?? Fallback;

        private static RhinoDoc Doc => RhinoDoc.ActiveDoc;

        /// <summary>
        /// Each read passes the cached surface back in and keeps what comes out, and Adopt clears
        /// the cache when the crowd changes.
        /// </summary>
        private BaseSurface Base => _base = CrowdEditor.BaseFor(Doc, _data, _base);

        private object _driver;
        private ICrowdValues _driverValues;
        private Func<IEnumerable<ControlCommand>> _driverCommands;
        private Action<Point3d> _driverAnchor;

        public void Drive(object driver, ICrowdValues values, Func<IEnumerable<ControlCommand>> commands, Action<Point3d> anchorMoved, Guid crowdId)
        {
            _driver = driver;
            _driverValues = values;
            _driverCommands = commands;
            _driverAnchor = anchorMoved;
            _driverCrowd = crowdId;
        }

        private Guid _driverCrowd;

        public Guid DrivenCrowd => _driver == null ? Guid.Empty : _driverCrowd;

        public void Release(object driver, Guid crowdId)
        {
            // Only the current driver may release; a stale release from an earlier panel is
            // ignored. With no driver at all, release still adopts the crowd.
            if (_driver != null && !ReferenceEquals(_driver, driver))
            {
                return;
            }

            _driver = null;
            _driverValues = null;
            _driverCommands = null;
            _driverAnchor = null;
            // Releasing hands editing back to the crowd the driver was on, so the handles keep
            // showing it without waiting for a selection change.
            Adopt(crowdId);
            if (_data == null)
            {
                Controls.Clear();
            }
        }

        public bool Driven => _driver != null;

        /// <summary>
        /// The crowd the handles edit on their own, when no panel drives them.
        /// </summary>
        public Guid ArmedCrowd => _driver == null ? _crowdId : Guid.Empty;

        private CrowdData _data;
        private Guid _crowdId;
        private bool _dirty;
        private bool _applying;
        private BaseSurface _base;
        private bool _watching;
        private double[] _lockReference;
        private uint _liveUndo;

        public void Watch()
        {
            if (_watching)
            {
                return;
            }

            _watching = true;
            // The handlers are attached once and never detached, which is why the _watching guard
            // above matters: a second call would stack duplicates.
            RhinoDoc.SelectObjects += (s, e) => { if (!_applying) _dirty = true; };
            RhinoDoc.DeselectObjects += (s, e) => { if (!_applying) _dirty = true; };
            RhinoDoc.DeselectAllObjects += (s, e) => { if (!_applying) _dirty = true; };
            RhinoApp.Idle += OnIdle;
        }

        private void OnIdle(object sender, EventArgs e)
        {
            // While a panel drives the handles, it owns placement and visibility; the idle pass
            // stands aside entirely.
            if (_driver != null)
            {
                return;
            }

            if (!_dirty || _applying)
            {
                return;
            }

            // Cleared before the checks below, so a pass that bails out early, for instance during
            // undo, does not retry until the selection changes again.
            _dirty = false;
            var doc = Doc;
            if (doc == null)
            {
                return;
            }

            // Members come and go mid-undo; reading the selection then could adopt or drop a crowd
            // halfway through the change.
            if (doc.UndoActive || doc.RedoActive)
            {
                return;
            }

            // The crowd we were watching is gone — deleted, or deletion undone
            // back to before it existed. Drop it and go quiet.
            if (_crowdId != Guid.Empty && CrowdStore.FindMembers(doc, _crowdId).Count == 0)
            {
                _crowdId = Guid.Empty;
                _data = null;

                Controls.Clear();
                return;
            }

            var found = CrowdStore.CrowdFromSelection(doc);
            if (found == Guid.Empty)
            {
                if (doc.Objects.GetSelectedObjects(false, false).Any())
                {
                    // Something else is selected — hide, but keep the crowd so
                    // reselecting brings it back without losing the settings.
                    Controls.SetSelected(false);
                }
                return;
            }

            // A new crowd moves the handles to its stored anchor; the same crowd keeps wherever
            // the user has dragged the anchor since.
            bool changed = found != _crowdId;
            if (changed)
            {
                Adopt(found);
            }

            if (_data == null)
            {
                Controls.Clear();
                return;
            }

            // Off in the settings means no handles and no badge — same as
            // selecting nothing, except the crowd stays selected.
            if (!CrowdSettings.HandlesWanted(CrowdControlPlugin.Instance))
            {
                Controls.Clear();
                return;
            }

            if (changed || !Controls.Active)
            {
                Controls.Place(_data.ControlAnchor);
            }
            Controls.Show();
            Controls.SetSelected(true);
        }

        private void Adopt(Guid crowdId)
        {
            var doc = Doc;
            _crowdId = crowdId;
            // The base surface and lock reference below belong to the previous crowd, so they are
            // always reset, even when the same id is adopted again.
            _data = crowdId == Guid.Empty || doc == null ? null : CrowdStore.Load(doc, crowdId);

            // A crowd whose members were all removed can't be "the selection"
            // any more, even though its settings survive on the block.
            if (_data != null && CrowdStore.FindMembers(doc, crowdId).Count == 0)
            {
                _data = null;
            }

            if (_data == null)
            {
                _crowdId = Guid.Empty;
            }
            else
            {
                // Stamped after loading so later saves and member lookups use the id it was
                // adopted under.
                _data.CrowdId = crowdId;
            }

            _base = null;
            _lockReference = null;
        }

        /// <summary>
        /// Where the anchor lands. Without a driver it is written straight onto
        /// the crowd; otherwise the driver keeps its own copy and hands over
        /// through here.
        /// </summary>
        private void RememberAnchor(Point3d anchor)
        {
            if (_driverAnchor != null)
            {
                _driverAnchor(anchor);
                return;
            }

            var doc = Doc;
            if (doc == null || _data == null)
            {
                return;
            }

            _data.ControlAnchor = anchor;
            CrowdStore.Save(doc, _data);
        }

        private double Stored(ControlHandle handle)
        {
            if (_data == null)
            {
                return 0;
            }

            switch (handle)
            {
                case ControlHandle.SpacingX: return _data.SpacingX;
                case ControlHandle.SpacingY: return _data.SpacingY;
                case ControlHandle.Offset: return _data.Offset;
                case ControlHandle.Scale: return _data.Scale;
                case ControlHandle.Depth: return _data.Depth;
                default: return _data.RotationAngle;
            }
        }

        /// <summary>
        /// Snaps, clamps and stores a handle's value on the crowd.
        /// </summary>
        private void Store(ControlHandle handle, double value, bool live)
        {
            if (_data == null)
            {
                return;
            }

            var range = ControlSettings.Range(handle);
            double step = Settings.Step(handle);
            // Snapped to the handle's step first and clamped after, so the stored value always
            // lies in range even when the nearest step falls outside it.
            value = range.Clamp(range.Snap(value, step));

            // The spacings as they were when the drag began, so the locked pair
            // can be matched against them.
            if (_lockReference == null)
            {
                // Captured only on the first step of a drag, before any value is written, so it
                // holds the pair as it stood when the drag began; CommitLive clears it again.
                _lockReference = new[] { _data.SpacingX, _data.SpacingY };
            }

            switch (handle)
            {
                case ControlHandle.SpacingX: _data.SpacingX = value; break;
                case ControlHandle.SpacingY: _data.SpacingY = value; break;
                case ControlHandle.Offset: _data.Offset = value; break;
                case ControlHandle.Scale: _data.Scale = value; break;
                case ControlHandle.Depth: _data.Depth = value; break;
                default: _data.RotationAngle = value; break;
            }

            // Matching the other spacing is the end of the drag, not each step of
            // it: a live step leaves it to the commit.
            if (!live)
            {
                MatchLockedSpacing(handle);
            }
        }

        /// <summary>
        /// Keeps the two spacings locked together when the setting asks for it:
        /// the one not moved follows the one that was.
        /// </summary>
        private void MatchLockedSpacing(ControlHandle handle)
        {
            if (_data == null || _lockReference == null)
            {
                return;
            }

            if (handle != ControlHandle.SpacingX && handle != ControlHandle.SpacingY)
            {
                return;
            }

            if (!CrowdSettings.SpacingLockWanted(CrowdControlPlugin.Instance))
            {
                return;
            }

            // Whichever of the two this drag moved is the one to match the other to.
            bool x = handle == ControlHandle.SpacingX;
            // The spacings are read from the drag's start, not the current values: with a 2 by 3
            // reference and X dragged to 4, Y becomes 3 × (4 / 2) = 6, however many live steps
            // came before.
            double moved = x ? _lockReference[0] : _lockReference[1];
            double other = x ? _lockReference[1] : _lockReference[0];
            double now = x ? _data.SpacingX : _data.SpacingY;

            // Keep their ratio.
            double matched;
            // Below 1e-9 the ratio would divide by zero or blow up, so a zero start spacing falls
            // through to an additive match instead.
            if (Math.Abs(moved) > 1e-9)
            {
                matched = other * (now / moved);
            }
            // The spacing was zero and has no ratio to multiply — carry the
            // same change over instead.
            else
            {
                // From a start of 0 by 3 with X dragged to 1.5, Y becomes 3 + 1.5 = 4.5.
                matched = other + (now - moved);
            }

            if (x)
            {
                _data.SpacingY = matched;
            }
            else
            {
                _data.SpacingX = matched;
            }
        }

        /// <summary>
        /// Opens one undo step to cover the whole drag, so the arrangement and the
        /// handle land as a single Ctrl+Z rather than one per rebuild.
        /// </summary>
        private void TrackLive()
        {
            // An unlinked crowd is never rebuilt during a drag, so no undo record is opened for
            // it.
            if (_data == null || _data.RegionUnlinked)
            {
                return;
            }

            // A drag already has its record open; a second Track before the commit must not open a
            // nested one.
            if (_liveUndo != 0)
            {
                return;
            }

            var doc = Doc;
            if (doc == null)
            {
                return;
            }

            try
            {
                _liveUndo = doc.BeginUndoRecord("Crowd Control: adjust arrangement");
            }
            catch
            {
                // A failed BeginUndoRecord leaves zero, which CommitLive reads as no record to
                // close.
                _liveUndo = 0;
            }
        }

        private void CommitLive(ControlHandle handle)
        {
            // The spacing drag ends here, not at each step of it. It has to run
            // whether or not the crowd is linked to its region, or a linked crowd
            // would leave the other spacing wherever it was when you let go.
            MatchLockedSpacing(handle);
            // Clearing the reference here lets the next drag capture fresh start spacings in
            // Store; left set, a later drag would match against this drag's starting pair.
            _lockReference = null;

            try
            {
                // An unlinked region says so once, when the drag ends. The crowd
                // stays where it was placed until the region is linked again.
                var doc = Doc;
                if (doc == null || _data == null)
                {
                    return;
                }

                if (_data.RegionUnlinked)
                {
                    RhinoApp.WriteLine("Crowd Control: region unlinked — the crowd stays as it is. Open the panel and press Link to follow the region again, or Update to rebuild it now with these settings.");
                    // Saved without rebuilding, as the menu path does, so the dragged values are
                    // kept for when the region is linked again.
                    CrowdStore.Save(doc, _data);
                    return;
                }

                // Selection changes made by the rebuild itself would otherwise mark the handles
                // dirty and make the idle pass re-read the selection.
                _applying = true;
                try
                {
                    Rebuild(doc);
                }
                finally
                {
                    _applying = false;
                }
            }
            finally
            {
                // The undo record is closed however the rebuild went —
                // including not happening at all.
                if (_liveUndo != 0)
                {
                    // Cleared before EndUndoRecord so a throwing end still leaves no stale record
                    // for the next drag.
                    var record = _liveUndo;
                    _liveUndo = 0;

                    try
                    {
                        Doc?.EndUndoRecord(record);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Applies a badge menu change with the same single undoable step a panel
        /// edit would make.
        /// </summary>
        private void ApplyFromMenu()
        {
            var doc = Doc;
            if (doc == null || _data == null)
            {
                return;
            }

            if (_data.RegionUnlinked)
            {
                RhinoApp.WriteLine("Crowd Control: region unlinked — the crowd stays as it is.");
                // Saved without rebuilding, so the menu choice is kept for when the region is
                // linked again.
                CrowdStore.Save(doc, _data);
                return;
            }

            // Zero stands for no record, both here and when BeginUndoRecord throws, so the end
            // call is skipped.
            uint record = 0;
            try
            {
                record = doc.BeginUndoRecord("Crowd Control: adjust arrangement");
            }
            catch
            {
                record = 0;
            }

            _applying = true;
            try
            {
                Rebuild(doc);
            }
            finally
            {
                _applying = false;
                if (record != 0)
                {
                    try
                    {
                        doc.EndUndoRecord(record);
                    }
                    catch
                    {
                    }
                }
            }
        }

        private void Rebuild(RhinoDoc doc)
        {
            // The status strip says what is happening while the rebuild runs,
            // and Escape can cut it short.
            using (new Meter("Crowd Control"))
            using (var escape = new Escape())
            {
                string message;
                if (CrowdEditor.Rebuild(doc, _data, CrowdControlPlugin.Instance?.Library, out message, Meter.Show, () => escape.Pressed, Base))
                {
                    doc.Views.Redraw();
                }

                if (!string.IsNullOrEmpty(message))
                {
                    RhinoApp.WriteLine("Crowd Control: " + message);
                }
            }
        }

        private IEnumerable<ControlCommand> BadgeCommands()
        {
            return _driverCommands != null ? _driverCommands() : StoredCommands();
        }

        /// <summary>
        /// The same choices the panel's dropdowns offer, read from the stored
        /// crowd settings.
        /// </summary>
        private IEnumerable<ControlCommand> StoredCommands()
        {
            if (_data == null)
            {
                yield break;
            }

            bool hasBase = _data.BaseId != Guid.Empty;

            ArrangementPattern pattern;
            ArrangementFit fit;
            CrowdEditor.ChoiceOf(_data, out pattern, out fit);

            var patterns = ArrangementChoice.PatternsFor(hasBase, _data.WholeBase)
                .Select(p => new ControlCommand(ArrangementChoice.PatternLabel(p, true), () => ChoosePattern(p)))
                .ToList();
            // A single choice is no choice, so the submenu is left out.
            if (patterns.Count > 1)
            {
                yield return new ControlCommand("Pattern", patterns);
            }

            if (ArrangementChoice.TakesFit(pattern))
            {
                var fits = ArrangementChoice.FitsFor(pattern, hasBase, _data.WholeBase)
                    .Select(f => new ControlCommand(ArrangementChoice.FitLabel(f, true), () => ChooseFit(f)))
                    .ToList();
                if (fits.Count > 1)
                {
                    yield return new ControlCommand("Fit", fits);
                }
            }

            yield return new ControlCommand("Keep inside region", _data.KeepInside, () =>
            {
                _data.KeepInside = !_data.KeepInside;
                ApplyFromMenu();
            });
            if (pattern != ArrangementPattern.Random)
            {
                // Gap filling is offered only for the wrapped and UV fits of a non-random pattern.
                if (fit == ArrangementFit.Wrapped || fit == ArrangementFit.Uv)
                {
                    yield return new ControlCommand("Fill gaps", _data.FillGaps, () =>
                    {
                        _data.FillGaps = !_data.FillGaps;
                        ApplyFromMenu();
                    });
                }
            }
            yield return new ControlCommand("Size to fit", _data.SizeToFit, () =>
            {
                _data.SizeToFit = !_data.SizeToFit;
                ApplyFromMenu();
            });

            // Deformation only offers itself on a surface, since there is
            // nothing for it to follow without one.
            if (hasBase)
            {
                yield return new ControlCommand(
                    _data.Deform ? "Deform to surface" : "Deform to surface…",
                    _data.Deform,
                    ToggleDeform);
            }

            if (pattern != ArrangementPattern.Random && !ArrangementChoice.IsUv(fit))
            {
                yield return new ControlCommand("Set guide curve…", SetGuide);
            }

            // Only means something on a closed surface — offered there and nowhere else.
            if (hasBase && !_data.WholeBase && (Base?.IsClosed ?? false))
            {
                yield return new ControlCommand("Set side to fill…", SetSide);
            }

            yield return new ControlCommand("Set attraction objects…", SetAttractors);
        }

        private IEnumerable<ControlCommand> ToolCommands()
        {
            yield return new ControlCommand("Open Crowd Control panel…", () => Panels.OpenPanel(CrowdControlPanel.PanelId));
        }

        /// <summary>
        /// Turns deformation off straight away; turning it on asks first.
        /// </summary>
        private void ToggleDeform()
        {
            if (_data == null)
            {
                return;
            }

            if (_data.Deform)
            {
                _data.Deform = false;
                ApplyFromMenu();
                return;
            }

            var doc = Doc;
            // With no document the confirmation is asked with a member count of zero.
            if (!CrowdPicks.ConfirmDeform(doc == null ? 0 : CrowdStore.FindMembers(doc, _data.CrowdId).Count))
            {
                return;
            }

            _data.Deform = true;
            ApplyFromMenu();
        }

        private void SetGuide()
        {
            if (_data == null)
            {
                return;
            }

            _applying = true;
            CrowdPicks.GuideChoice result;
            try
            {
                result = CrowdPicks.Guide(Doc);
            }
            finally
            {
                _applying = false;
                // A pick changes the selection while _applying is set, but clearing the flag
                // afterwards stops any dirty mark from reaching the idle pass once the pick ends.
                _dirty = false;
            }

            Say(result.Message);

            if (!result.Chosen)
            {
                return;
            }

            if (result.Automatic)
            {
                // An automatic choice clears the guide and leaves the row direction unset.
                _data.RowDirection = Vector3d.Unset;
                _data.GuideCurve = null;
                _data.GuideId = Guid.Empty;
            }
            else
            {
                _data.GuideId = result.ObjectId;
                _data.GuideCurve = result.Curve;
                _data.RowDirection = result.Direction;
            }

            ApplyFromMenu();
        }

        private void SetSide()
        {
            if (_data == null)
            {
                return;
            }

            _applying = true;
            CrowdPicks.SideChoice result;
            try
            {
                result = CrowdPicks.Side(Doc, Base);
            }
            finally
            {
                _applying = false;
                _dirty = false;
            }

            Say(result.Message);

            if (!result.Chosen)
            {
                return;
            }

            // An unset seed stands for choosing the side automatically.
            _data.RegionSeed = result.Automatic ? Point3d.Unset : result.Seed;
            ApplyFromMenu();
        }

        private void SetAttractors()
        {
            if (_data == null)
            {
                return;
            }

            // The attractor pick works on the stored list itself, so it must exist first.
            if (_data.AttractorRefs == null)
            {
                _data.AttractorRefs = new List<AttractorRef>();
            }

            _applying = true;
            int picked;
            string message;
            try
            {
                picked = CrowdPicks.Attractors(Doc, _data.CrowdId, _data.AttractorRefs, out message);
            }
            finally
            {
                _applying = false;
                _dirty = false;
            }

            // Nothing picked means nothing to rebuild; only the pick's message is shown.
            if (picked > 0)
            {
                ApplyFromMenu();
            }
            else
            {
                Say(message);
            }
        }

        private static void Say(string message)
        {
            if (!string.IsNullOrEmpty(message))
            {
                RhinoApp.WriteLine("Crowd Control: " + message);
            }
        }

        /// <summary>
        /// Picks the pattern and keeps the current fit where the new pattern
        /// allows it, otherwise the first one it allows.
        /// </summary>
        private void ChoosePattern(ArrangementPattern pattern)
        {
            if (_data == null)
            {
                return;
            }

            ArrangementFit keep;
            ArrangementPattern current;
            CrowdEditor.ChoiceOf(_data, out current, out keep);

            var fits = ArrangementChoice.FitsFor(pattern, _data.BaseId != Guid.Empty, _data.WholeBase);
            if (!fits.Contains(keep))
            {
                // A pattern that allows no fits gets the enum default.
                keep = fits.Count > 0 ? fits[0] : default(ArrangementFit);
            }

            _data.ArrangementKey = ArrangementChoice.Resolve(pattern, keep).Key;
            _data.Mode = ArrangementChoice.ToPackMode(pattern);
            ApplyFromMenu();
        }

        private void ChooseFit(ArrangementFit fit)
        {
            if (_data == null)
            {
                return;
            }

            ArrangementPattern pattern;
            // Only the pattern is needed; the current fit is replaced by the chosen one.
            CrowdEditor.ChoiceOf(_data, out pattern, out _);

            _data.ArrangementKey = ArrangementChoice.Resolve(pattern, fit).Key;
            ApplyFromMenu();
        }

        /// <summary>
        /// Spacing, offset, scale, rotation and depth — the same parameters in the
        /// viewport drag and the panel fields, reading the stored values unless a
        /// driving panel is the source, so both always show the same numbers and
        /// step them by the same amount.
        /// </summary>
        private sealed class Values : ICrowdValues
        {
            private readonly CrowdHandles _owner;

            public Values(CrowdHandles owner)
            {
                _owner = owner;
            }

            private ICrowdValues Driver => _owner._driverValues;

            public double Get(ControlHandle handle)
            {
                // Every member forwards to the driver when one is set, so the drag and the panel
                // read, step and write the same numbers.
                return Driver != null ? Driver.Get(handle) : _owner.Stored(handle);
            }

            public double Step(ControlHandle handle)
            {
                return Driver != null ? Driver.Step(handle) : Settings.Step(handle);
            }

            public void SetStep(ControlHandle handle, double step)
            {
                if (Driver != null)
                {
                    Driver.SetStep(handle, step);
                    return;
                }

                Settings.SetStep(handle, step);
            }

            public void Set(ControlHandle handle, double value, bool live)
            {
                if (Driver != null)
                {
                    Driver.Set(handle, value, live);
                    return;
                }

                _owner.Store(handle, value, live);
            }

            public void Track(ControlHandle handle)
            {
                if (Driver != null)
                {
                    Driver.Track(handle);
                    return;
                }

                _owner.TrackLive();
            }

            public void Commit(ControlHandle handle)
            {
                if (Driver != null)
                {
                    Driver.Commit(handle);
                    return;
                }

                _owner.CommitLive(handle);
            }
        }
    }
}
