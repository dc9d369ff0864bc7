using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Eto.Forms;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.UI;

namespace CrowdControl.UI
{
    /// <summary>
    /// On-screen handles drawn around a badge that can be dragged anywhere in the
    /// active viewport: five tracks along the axes of an isometric view, and a dial
    /// around them. The badge is kept far enough from the edges that the whole
    /// cluster stays inside the viewport.
    /// </summary>
    public sealed class ViewportControls : IDisposable
    {
        private readonly ControlSettings _settings;
        private readonly ICrowdValues _values;

        private readonly List<ScreenHandle> _handles = new List<ScreenHandle>();
        private Badge _badge;
        private PointF _anchor = new PointF(float.NaN, float.NaN);
        private bool _collapsed;
        private bool _hidden;
        private bool _selected;
        private bool _up;

        /// <summary>Host commands listed in the badge's context menu.</summary>
        public Func<IEnumerable<ControlCommand>> Commands { get; set; }

        /// <summary>Further host commands, listed after the others past a separator.</summary>
        public Func<IEnumerable<ControlCommand>> ToolCommands { get; set; }

        /// <summary>
        /// Raised once, when a drag of the badge ends, with the anchor as a fraction
        /// of the viewport.
        /// </summary>
        public event EventHandler<Point3d> AnchorMoved;

        /// <summary>Steps kept on each side of the current value when a range is recentred.</summary>
        private const int StepsPerSide = 20;

        /// <summary>Track length in pixels at unit scale.</summary>
        private const float TrackPixels = 130f;

        /// <summary>Gap between the anchor and the start of each track, in pixels at unit scale.</summary>
        private const float InsetPixels = 28f;

        /// <summary>Dial radius as a multiple of the distance to a track's outer end.</summary>
        private const float DialFactor = 1.06f;

        /// <summary>
        /// Unit vectors in screen pixels, where Y grows downwards: X points down-right at 30°, Y
        /// points down-left at 30°, and Z points straight up. The opposite tracks use the negated X
        /// and Y vectors.
        /// </summary>
        private static readonly PointF AxisX = new PointF(0.8660254f, 0.5f);
        private static readonly PointF AxisY = new PointF(-0.8660254f, 0.5f);
        private static readonly PointF AxisZ = new PointF(0f, -1f);

        /// <summary>The range each track currently spans, in the handle's own units.</summary>
        private readonly Dictionary<ControlHandle, Interval> _ranges = new Dictionary<ControlHandle, Interval>
        {
            [ControlHandle.SpacingX]   = new Interval(-1.25, 1.25),
            [ControlHandle.SpacingY]   = new Interval(-1.25, 1.25),
            [ControlHandle.Offset]    = new Interval(-1.50, 1.50),
            [ControlHandle.Scale]    = new Interval(0.10, 1.90),
            [ControlHandle.Depth] = new Interval(-1.00, 1.00),
        };

        public ViewportControls(ControlSettings settings, ICrowdValues values)
        {
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _values = values ?? throw new ArgumentNullException(nameof(values));
            // A change of appearance only needs a redraw.
            _settings.Changed += (s, e) => RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        public bool Active => _badge != null;

        /// <summary>
        /// Bring the controls into existence at the stored anchor. The anchor is held
        /// as a fraction of the viewport; a value outside [0, 1] falls back to the
        /// default position.
        /// </summary>
        public void Place(Point3d storedAnchor)
        {
            // Placing again first tears down the existing controls, so handles are never
            // registered twice.
            Clear();

            _anchor = Fraction(storedAnchor);

            Add(new TrackHandle(this, ControlHandle.SpacingX, AxisX));
            Add(new TrackHandle(this, ControlHandle.SpacingY, AxisY));
            Add(new TrackHandle(this, ControlHandle.Offset, Negate(AxisX)));
            Add(new TrackHandle(this, ControlHandle.Scale, Negate(AxisY)));
            Add(new TrackHandle(this, ControlHandle.Depth, AxisZ));
            Add(new DialHandle(this));
            _badge = new Badge(this);

            _badge.BoundToActiveView = true;
            _badge.Visible = true;
            _badge.RegisterForAllDocuments();

            // Recentred before the first draw, so each grip starts in the middle of its track.
            RecentreAll();
            ApplyVisibility();
        }

        /// <summary>
        /// Register a control for display and hit-testing, and keep it so that
        /// <see cref="Clear"/> can unregister it again.
        /// </summary>
        private void Add(ScreenHandle handle)
        {
            handle.BoundToActiveView = true;
            handle.Visible = true;
            _handles.Add(handle);
            handle.RegisterForAllDocuments();
        }

        /// <summary>
        /// Redraw after the host has replaced the value an interactive control is showing.
        /// </summary>
        public void Refresh()
        {
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        /// <summary>
        /// Take the controls off screen without tearing them down, so they come back
        /// where they were.
        /// </summary>
        public void Hide()
        {
            _hidden = true;
            ApplyVisibility();
        }

        public void Show()
        {
            _hidden = false;
            ApplyVisibility();
        }

        /// <summary>
        /// The controls are shown only while the host reports a selection; selecting
        /// again also undoes a <see cref="Hide"/>.
        /// </summary>
        public void SetSelected(bool selected)
        {
            if (_selected == selected) return;

            _selected = selected;
            // A new selection brings back controls that were hidden from the menu.
            if (selected) _hidden = false;
            ApplyVisibility();
        }

        public void ToggleCollapsed()
        {
            _collapsed = !_collapsed;
            ApplyVisibility();
        }

        public bool Collapsed => _collapsed;

        public void Clear()
        {
            // Redraws only if something was actually registered, so clearing an empty set of
            // controls costs nothing.
            bool had = _handles.Count > 0 || _badge != null;

            foreach (ScreenHandle handle in _handles)
            {
                try
                {
                    handle.Unregister();
                }
                catch
                {
                    // A control that has already been unregistered cannot be again.
                }
            }

            _handles.Clear();

            if (_badge != null)
            {
                try { _badge.Unregister(); }
                catch { }
                _badge = null;
            }

            // Forgetting that the controls were up makes the next show recentre the ranges again.
            _up = false;

            if (had) RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        public void Dispose() => Clear();

        // --- visibility ---

        private void ApplyVisibility()
        {
            bool show = _selected && !_hidden;

            // Recentre once each time the controls come up, not while they are up.
            if (show && !_up) RecentreAll();
            // Updated even when nothing is shown, so that the next show counts as coming up.
            _up = show;

            foreach (ScreenHandle handle in _handles)
                handle.Visible = show && !_collapsed;

            if (_badge != null)
                _badge.Visible = show;

            RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        // --- contract with the handle types ---

        internal ControlSettings Settings => _settings;

        /// <summary>The range a handle currently displays, in its own units.</summary>
        internal Interval RangeOf(ControlHandle handle)
        {
            // A handle with no entry, such as the dial, falls back to [0, 1].
            return _ranges.TryGetValue(handle, out Interval range) ? range : new Interval(0.0, 1.0);
        }

        /// <summary>
        /// Widen, never narrow: a value typed outside the range still lies on the track.
        /// </summary>
        internal void WidenRange(ControlHandle handle, double value)
        {
            // Handles without a range, such as the dial, are not widened.
            if (!_ranges.TryGetValue(handle, out Interval range)) return;

            if (value < range.Min) _ranges[handle] = new Interval(value, range.Max);
            else if (value > range.Max) _ranges[handle] = new Interval(range.Min, value);
        }

        /// <summary>
        /// Put a control's current value back in the middle of its range:
        /// <see cref="StepsPerSide"/> steps each way, or the current span when there
        /// is no step.
        /// </summary>
        internal void Recentre(ControlHandle handle, double value)
        {
            if (!_ranges.TryGetValue(handle, out Interval range)) return;

            double step = StepFor(handle);
            // With step 0.05 and 20 steps on each side, half is 1.0, so a value of 0.3 gets the
            // range [-0.7, 1.3]. With no step the range keeps its current width, and a range of
            // zero width is left alone.
            double half = step > 1e-12
                ? step * StepsPerSide
                : 0.5 * Math.Abs(range.Max - range.Min); // free step: keep the span
            if (half <= 1e-12) return;

            _ranges[handle] = new Interval(value - half, value + half);
        }

        /// <summary>
        /// Store the step the host uses for a handle. A value the host will not take
        /// is ignored.
        /// </summary>
        internal void SetStep(ControlHandle handle, double step)
        {
            try { _values.SetStep(handle, step); }
            catch { }
        }

        internal double StepFor(ControlHandle handle)
        {
            try { return _values.Step(handle); }
            catch { return 0.0; }
        }

        /// <summary>
        /// Put every handle back in the middle of its range, about where it stands now.
        /// </summary>
        internal void RecentreAll()
        {
            // Copied to a list because Recentre writes into the dictionary while the keys are
            // being walked.
            foreach (ControlHandle handle in _ranges.Keys.ToList())
                Recentre(handle, Value(handle));
        }

        /// <summary>
        /// Draw the whole cluster of controls: the dial first, the tracks above it,
        /// the grips above those, then the readout.
        /// </summary>
        internal void DrawCluster(DrawEventArgs e, Frame frame)
        {
            // Rings
            foreach (ScreenHandle handle in _handles)
                if (handle.Visible && handle is DialHandle)
                    handle.DrawPathFor(e, frame);

            // Tracks on top
            foreach (ScreenHandle handle in _handles)
                if (handle.Visible && !(handle is DialHandle))
                    handle.DrawPathFor(e, frame);

            // Grips on top of everything
            foreach (ScreenHandle handle in _handles)
                if (handle.Visible)
                    DrawDotAt(e, handle.DotAt(frame), _settings.Dot, _settings.Colour(handle.Handle));

            // One readout label, away from the cluster's lines
            foreach (ScreenHandle handle in _handles)
            {
                if (!handle.Visible) continue;

                string readout = handle.Readout;
                if (readout == null) continue;

                PointF dot = handle.DotAt(frame);

                // Up and to the right, clear of the grip's ring as well as the track.
                float gap = (_settings.Dot + 16f) * 1.5f;

                PointF position = new PointF(dot.X + gap, dot.Y - gap);

                e.Display.DrawDot(position.X, position.Y, readout,
                    Color.FromArgb(235, 25, 25, 25), Color.White);
                // Only the first grip with a readout is labelled, so labels never overlap.
                return;
            }
        }

        /// <summary>A handle's current value, as the host holds it.</summary>
        internal double Value(ControlHandle handle) => _values.Get(handle);

        internal void Report(ControlHandle handle, double value, bool live)
        {
            _values.Set(handle, value, live);
        }

        internal void Tracked(ControlHandle handle) => _values.Track(handle);

        internal void Committed(ControlHandle handle) => _values.Commit(handle);

        /// <summary>Open the appearance dialog.</summary>
        internal void ShowAppearanceDialog() => AppearanceForm.Show(_settings);

        /// <summary>
        /// The buttons a control is dragged with: neither the right nor the middle
        /// button, which the viewport keeps for its own navigation.
        /// </summary>
        internal static bool DragButton(MouseState mouse) =>
            mouse.Button != MouseButton.Right && mouse.Button != MouseButton.Middle;

        /// <summary>
        /// True while the primary button is physically down, so a drag whose release
        /// was missed ends on the next move. Assumed held when it cannot be read.
        /// </summary>
        internal static bool ButtonHeld()
        {
            try
            {
                return (Mouse.Buttons & MouseButtons.Primary) != 0;
            }
            catch
            {
                // When the button state cannot be read, it is treated as held, so a drag is never
                // ended by mistake.
                return true;
            }
        }

        internal IEnumerable<ControlCommand> MenuCommands() => Asked(Commands);
        internal IEnumerable<ControlCommand> MenuToolCommands() => Asked(ToolCommands);

        private static IEnumerable<ControlCommand> Asked(Func<IEnumerable<ControlCommand>> source)
        {
            // A missing provider, a null result or a provider that throws all give an empty list,
            // so the menu is still built.
            if (source == null) return Enumerable.Empty<ControlCommand>();
            try { return source() ?? Enumerable.Empty<ControlCommand>(); }
            catch { return Enumerable.Empty<ControlCommand>(); }
        }

        /// <summary>Whether the view holds the document's active viewport.</summary>
        internal static bool IsActive(RhinoView view)
        {
            if (view == null) return false;
            RhinoView active = RhinoDoc.ActiveDoc?.Views.ActiveView;
            // Compared by viewport ID, so the controls answer and draw only in the active
            // viewport.
            return active != null && active.ActiveViewportID == view.ActiveViewportID;
        }

        /// <summary>The cursor in viewport client pixels.</summary>
        internal static bool TryCursor(MouseState m, out PointF pixel)
        {
            pixel = default(PointF);
            RhinoViewport viewport = m.View?.ActiveViewport;
            if (viewport == null) return false;

            // The cursor is taken from the midpoint of its frustum line projected back to client
            // pixels. The same pixel results at any depth along that line.
            Line ray = m.FrustumLine;
            if (!ray.IsValid) return false;

            Point2d client = viewport.WorldToClient(ray.PointAt(0.5));
            pixel = new PointF((float)client.X, (float)client.Y);
            return true;
        }

        /// <summary>
        /// Sizes of the cluster at the current scale, and the anchor in pixels of the
        /// given viewport. Without a stored anchor the cluster goes to the lower right.
        /// </summary>
        internal Frame Layout(RhinoViewport viewport)
        {
            Frame frame = default(Frame);
            // Every pixel size scales by both the display scale and the user's radius setting.
            // With a product of 1.5 the track is 195 px long.
            double scale = _settings.PixelScale * _settings.Radius;
            frame.Inset = (float)(InsetPixels * scale);
            frame.Track = (float)(TrackPixels * scale);
            frame.Dial = (frame.Inset + frame.Track) * DialFactor;

            Size size = viewport?.Size ?? new Size(0, 0);
            // With no usable stored anchor, the default is the far corner. Clamp then pulls it
            // inward until the whole cluster fits.
            if (float.IsNaN(_anchor.X) || float.IsNaN(_anchor.Y))
                _anchor = new PointF(1f, 1f);

            frame.Anchor = Clamp(new PointF(_anchor.X * size.Width, _anchor.Y * size.Height), frame, size);
            return frame;
        }

        /// <summary>
        /// Keep the anchor far enough from each edge that the badge, the tracks and the
        /// dial all stay inside the viewport; a viewport too small for that gets the
        /// cluster in its middle.
        /// </summary>
        private PointF Clamp(PointF anchor, Frame frame, Size size)
        {
            // Before the viewport has a size, the anchor is returned unchanged rather than centred
            // on zero.
            if (size.Width <= 0 || size.Height <= 0) return anchor;

            float margin = _settings.Dot + 4f;
            float half = _settings.Badge.Width * 0.5f;
            float left = half;
            float right = half;
            float top = half;
            float bottom = half;

            // Each track's outer end decides one extent. At unit scale a track ends 158 px from
            // the anchor, so the X and Y tracks reach about 137 px across and 79 px down, and the
            // Z track reaches 158 px up. The dial then widens the sides and the bottom further.
            foreach (PointF direction in new[] { AxisX, AxisY, Negate(AxisX), Negate(AxisY), AxisZ })
            {
                float x = direction.X * (frame.Inset + frame.Track);
                float y = direction.Y * (frame.Inset + frame.Track);
                left = Math.Max(left, -x);
                right = Math.Max(right, x);
                top = Math.Max(top, -y);
                bottom = Math.Max(bottom, y);
            }

            // The dial is an ellipse, the unit circle mapped through AxisX and AxisY, so its
            // widest reach is the length of each row of that mapping. Across that is sqrt(0.75 +
            // 0.75), about 1.22 times Dial, and up or down it is sqrt(0.25 + 0.25), about 0.71
            // times Dial. At unit scale Dial is 158 × 1.06 ≈ 167.5, which reaches about 205 px
            // across and 118 px up or down.
            float dialX = frame.Dial * (float)Math.Sqrt(AxisX.X * AxisX.X + AxisY.X * AxisY.X);
            float dialY = frame.Dial * (float)Math.Sqrt(AxisX.Y * AxisX.Y + AxisY.Y * AxisY.Y);
            left = Math.Max(left, dialX);
            right = Math.Max(right, dialX);
            top = Math.Max(top, dialY);
            bottom = Math.Max(bottom, dialY);

            left += margin;
            right += margin;
            top += margin;
            bottom += margin;

            // When the two margins together fill the whole width or height, no anchor position can
            // satisfy both of them, so the cluster is centred on that axis instead. Min is taken
            // after Max because the margins alone cannot cross here.
            float ax = left + right >= size.Width
                ? size.Width * 0.5f
                : Math.Min(Math.Max(anchor.X, left), size.Width - right);
            float ay = top + bottom >= size.Height
                ? size.Height * 0.5f
                : Math.Min(Math.Max(anchor.Y, top), size.Height - bottom);

            return new PointF(ax, ay);
        }

        /// <summary>Move the anchor to a pixel, clamped; true when it moved.</summary>
        internal bool MoveTo(PointF pixel, RhinoViewport viewport)
        {
            Size size = viewport?.Size ?? new Size(0, 0);
            if (size.Width <= 0 || size.Height <= 0) return false;

            Frame frame = Layout(viewport);
            PointF clamped = Clamp(pixel, frame, size);
            // The anchor is stored as a fraction of the viewport, so it keeps its relative place
            // when the viewport is resized.
            PointF fraction = new PointF(clamped.X / size.Width, clamped.Y / size.Height);

            // A change below 1e-6 of the viewport is not a move. This keeps redraws from firing
            // for every jittering mouse-move event.
            if (Math.Abs(fraction.X - _anchor.X) < 1e-06f && Math.Abs(fraction.Y - _anchor.Y) < 1e-06f)
                return false;

            _anchor = fraction;
            return true;
        }

        internal PointF Anchor => _anchor;

        /// <summary>Report the anchor where a drag left it.</summary>
        internal void Settle()
        {
            if (float.IsNaN(_anchor.X) || float.IsNaN(_anchor.Y)) return;

            AnchorMoved?.Invoke(this, new Point3d(_anchor.X, _anchor.Y, 0.0));
        }

        private static PointF Fraction(Point3d stored)
        {
            if (!stored.IsValid) return new PointF(float.NaN, float.NaN);

            if (stored.X < 0.0 || stored.X > 1.0 || stored.Y < 0.0 || stored.Y > 1.0)
                return new PointF(float.NaN, float.NaN);

            return new PointF((float)stored.X, (float)stored.Y);
        }

        private static PointF Negate(PointF p) => new PointF(-p.X, -p.Y);

        private static float Along(PointF a, PointF b) => a.X * b.X + a.Y * b.Y;

        private static float Distance(PointF a, PointF b)
        {
            float dx = a.X - b.X;
            float dy = a.Y - b.Y;
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }

        private static void DrawDotAt(DrawEventArgs e, PointF pixel, float radius, Color colour)
        {
            RhinoViewport viewport = e.Display.Viewport;
            if (viewport == null) return;

            viewport.GetFrustumLine(pixel.X, pixel.Y, out Line ray);
            if (!ray.IsValid) return;

            // 2 % along the view ray, just past the near plane.
            e.Display.DrawPoint(ray.PointAt(0.02), PointStyle.ActivePoint, radius, colour);
        }

        /// <summary>The cluster's layout in viewport pixels.</summary>
        internal struct Frame
        {
            public PointF Anchor;
            public float Inset;
            public float Track;
            public float Dial;

            public PointF Start(PointF direction) =>
                new PointF(Anchor.X + direction.X * Inset, Anchor.Y + direction.Y * Inset);

            public PointF End(PointF direction) =>
                new PointF(Anchor.X + direction.X * (Inset + Track), Anchor.Y + direction.Y * (Inset + Track));

            /// <summary>A point on the dial, the angle measured in the plane of the X and Y axes.</summary>
            public PointF Dialled(double degrees)
            {
                double radians = degrees * Math.PI / 180.0;
                float cos = (float)Math.Cos(radians);
                float sin = (float)Math.Sin(radians);
                return new PointF(
                    Anchor.X + (AxisX.X * cos + AxisY.X * sin) * Dial,
                    Anchor.Y + (AxisX.Y * cos + AxisY.Y * sin) * Dial);
            }
        }

        /// <summary>A grip that is dragged to change one host value.</summary>
        internal abstract class ScreenHandle : UserInterfaceControl
        {
            protected readonly ViewportControls Owner;
            protected bool Hovered;
            protected bool Grabbed;
            private double _grabbedAt;

            protected abstract PointF Dot(Frame frame);
            protected abstract void DrawPath(DrawEventArgs e, Frame frame);
            protected abstract bool TryValue(Frame frame, PointF cursor, out double value);

            protected ScreenHandle(ViewportControls owner, ControlHandle handle)
                : base(new System.Drawing.Point(0, 0), new Size(1, 1))
            {
                Owner = owner;
                Handle = handle;
            }

            public ControlHandle Handle { get; }

            public string Label => ControlSettings.Label(Handle);

            protected Color Colour => Owner.Settings.Colour(Handle);

            protected virtual string Format => "0.###";

            protected double Current => Owner.Value(Handle);

            internal PointF DotAt(Frame frame) => Dot(frame);

            // Drawn by the badge, together with the rest of the cluster.
            protected override void OnDraw(DrawEventArgs e)
            {
            }

            internal void DrawPathFor(DrawEventArgs e, Frame frame) => DrawPath(e, frame);

            internal string Readout
            {
                get
                {
                    if (!Hovered && !Grabbed) return null;
                    return Label + ": " + Current.ToString(Format, CultureInfo.InvariantCulture);
                }
            }

            protected override bool IsMouseOver(MouseState m)
            {
                if (!Visible || !IsActive(m.View)) return false;
                // While grabbed, the grip keeps the mouse even after the cursor leaves its reach,
                // so a fast drag is not lost.
                if (Grabbed) return true;
                if (!TryCursor(m, out PointF cursor)) return false;

                Frame frame = Owner.Layout(m.View?.ActiveViewport);
                // The grip can be hit 4 px beyond its drawn radius.
                float reach = Owner.Settings.Dot + 4f;
                return Distance(cursor, Dot(frame)) <= reach;
            }

            protected override void OnMouseEnter(MouseState m)
            {
                Hovered = true;
                m.View?.Redraw();
                base.OnMouseEnter(m);
            }

            protected override void OnMouseLeave(MouseState m)
            {
                Hovered = false;
                m.View?.Redraw();
                base.OnMouseLeave(m);
            }

            protected override void OnMouseDown(MouseState m)
            {
                // A grab happens only on a press over this grip with a drag button. The value at
                // the grab is kept so that Release can tell whether anything changed.
                Grabbed = DragButton(m) && IsMouseOver(m);
                if (Grabbed) _grabbedAt = Current;
                base.OnMouseDown(m);
            }

            protected override void OnMouseMove(MouseState m)
            {
                if (!Grabbed)
                {
                    base.OnMouseMove(m);
                    return;
                }

                // A release that happened outside the viewport may never arrive as a mouse-up.
                // Polling the physical button ends such a drag on the next move.
                if (!ButtonHeld())
                {
                    Release(m);
                    return;
                }

                if (!TryCursor(m, out PointF cursor)) return;
                if (!TryValue(Owner.Layout(m.View?.ActiveViewport), cursor, out double value)) return;
                // Moves that would not change the value are dropped, so the host only receives
                // real changes.
                if (Math.Abs(value - Current) < 1e-09) return;

                Owner.Report(Handle, value, true);
                Owner.Tracked(Handle);
                m.View?.Redraw();
            }

            protected override void OnMouseUp(MouseState m)
            {
                Release(m);
                base.OnMouseUp(m);
            }

            private void Release(MouseState m)
            {
                if (Grabbed)
                {
                    Owner.Committed(Handle);
                    // A press and release without movement commits the value but does not recentre
                    // the range.
                    if (Math.Abs(Current - _grabbedAt) > 1e-12)
                        Settled();
                }

                Grabbed = false;
                m.View?.Redraw();
            }

            /// <summary>Called when a drag or a typed value has changed the handle.</summary>
            protected virtual void Settled()
            {
            }

            protected override void OnMouseClick(MouseState m)
            {
                if (m.Button != MouseButton.Right || !IsMouseOver(m))
                {
                    base.OnMouseClick(m);
                    return;
                }

                try
                {
                    var menu = new ContextMenu();

                    var set = new ButtonMenuItem { Text = "Set " + Label + "…" };
                    set.Click += (s, e) => AskForValue();
                    menu.Items.Add(set);
                    menu.Items.Add(new SeparatorMenuItem());
                    menu.Items.Add(new ButtonMenuItem { Text = "Step", Enabled = false });

                    // The ladder entry that matches the step in force is ticked. If none matches,
                    // the Custom entry is ticked and shows that step.
                    double inForce = Owner.StepFor(Handle);
                    bool listed = false;

                    foreach (double step in NumberBox.StepLadder)
                    {
                        double chosen = step;
                        bool ticked = Math.Abs(inForce - step) < 1e-09;
                        listed |= ticked;

                        var item = new CheckMenuItem
                        {
                            Text = step.ToString("0.####", CultureInfo.CurrentCulture),
                            Checked = ticked,
                        };
                        item.Click += (s, e) => UseStep(chosen);
                        menu.Items.Add(item);
                    }

                    var custom = new CheckMenuItem
                    {
                        Text = listed
                            ? "Custom…"
                            : "Custom: " + inForce.ToString("0.####", CultureInfo.CurrentCulture) + "…",
                        Checked = !listed,
                    };
                    custom.Click += (s, e) =>
                    {
                        if (NumberBox.AskForStep(inForce, out double typed))
                            UseStep(typed);
                    };

                    menu.Items.Add(new SeparatorMenuItem());
                    menu.Items.Add(custom);
                    menu.Show();
                }
                catch
                {
                }
            }

            private void UseStep(double step)
            {
                Owner.SetStep(Handle, step);
                // A new step changes how wide every range is, so all handles are recentred.
                Owner.RecentreAll();
                RhinoDoc.ActiveDoc?.Views.Redraw();
            }

            private void AskForValue()
            {
                double step = Owner.StepFor(Handle);
                // With no step set, the entry box steps by 0.1. The dial's one-decimal format asks
                // for 1 decimal and the others for 3.
                if (!ValueEntry.Ask(Label, Current, double.MinValue, double.MaxValue,
                        step > 1e-12 ? step : 0.1, Format == "0.#" ? 1 : 3, out double value))
                    return;

                // Widened before reporting, so that a typed value outside the range still lands on
                // the track instead of being pinned to an end.
                Owner.WidenRange(Handle, value);
                Owner.Report(Handle, value, false);
                Owner.Committed(Handle);
                Settled();
                RhinoDoc.ActiveDoc?.Views.Redraw();
            }

            protected override void OnMouseDoubleClick(MouseState m)
            {
                if (!IsMouseOver(m))
                {
                    base.OnMouseDoubleClick(m);
                    return;
                }

                AskForValue();
            }
        }

        /// <summary>A grip running along a straight track away from the anchor.</summary>
        internal sealed class TrackHandle : ScreenHandle
        {
            private readonly PointF _direction;

            public TrackHandle(ViewportControls owner, ControlHandle handle, PointF direction)
                : base(owner, handle)
            {
                _direction = direction;
            }

            private Interval Range => Owner.RangeOf(Handle);

            protected override PointF Dot(Frame frame)
            {
                // A value outside the range pins the grip to the track's nearer end instead of
                // drawing it off the track.
                double t = Math.Max(0.0, Math.Min(1.0, Range.NormalizedParameterAt(Current)));
                PointF start = frame.Start(_direction);
                return new PointF(
                    start.X + _direction.X * (float)(t * frame.Track),
                    start.Y + _direction.Y * (float)(t * frame.Track));
            }

            protected override void DrawPath(DrawEventArgs e, Frame frame)
            {
                ControlSettings settings = Owner.Settings;
                Color colour = settings.Faded(Handle);
                e.Display.Draw2dLine(frame.Start(_direction), frame.End(_direction), colour, (float)settings.Track);
            }

            protected override bool TryValue(Frame frame, PointF cursor, out double value)
            {
                PointF start = frame.Start(_direction);
                float along = Along(new PointF(cursor.X - start.X, cursor.Y - start.Y), _direction);
                // Only the part of the cursor offset that lies along the track counts. Dragging
                // sideways does not move the grip, and dragging past either end stops at that end.
                double t = Math.Max(0.0, Math.Min(1.0, along / frame.Track));
                value = Range.ParameterAt(t);
                return true;
            }

            protected override void Settled() => Owner.RecentreAll();
        }

        /// <summary>A grip running round the dial, its value in degrees.</summary>
        internal sealed class DialHandle : ScreenHandle
        {
            public DialHandle(ViewportControls owner)
                : base(owner, ControlHandle.Rotation)
            {
            }

            protected override string Format => "0.#";

            protected override PointF Dot(Frame frame) => frame.Dialled(Current);

            protected override void DrawPath(DrawEventArgs e, Frame frame)
            {
                ControlSettings settings = Owner.Settings;
                Color colour = settings.Faded(Handle);
                PointF previous = frame.Dialled(0.0);

                // 72 segments of 5° close the ellipse.
                for (int i = 1; i <= 72; i++)
                {
                    PointF next = frame.Dialled(i * 5.0);
                    e.Display.Draw2dLine(previous, next, colour, (float)settings.Track);
                    previous = next;
                }
            }

            protected override bool TryValue(Frame frame, PointF cursor, out double value)
            {
                value = 0.0;
                float a = cursor.X - frame.Anchor.X;
                float b = cursor.Y - frame.Anchor.Y;

                // Solves cursor = x·AxisX + y·AxisY to recover the cursor's position in the dial's
                // own plane. With these axes the determinant is 0.866 × 0.5 + 0.5 × 0.866 ≈ 0.866,
                // so it is never near zero, and the guard only covers axis values that have been
                // changed.
                float det = AxisX.X * AxisY.Y - AxisX.Y * AxisY.X;
                if (Math.Abs(det) < 1e-06f) return false;

                float x = (a * AxisY.Y - b * AxisY.X) / det;
                float y = (b * AxisX.X - a * AxisX.Y) / det;
                // A cursor exactly on the anchor has no angle, so the value is left unchanged
                // rather than jumping to 0.
                if (Math.Abs(x) < 1e-06f && Math.Abs(y) < 1e-06f) return false;

                double degrees = Math.Atan2(y, x) * 180.0 / Math.PI;
                // Atan2 returns (-180, 180]. The value is moved into [0, 360) so that the readout
                // and the stored angle both stay positive.
                value = degrees < 0.0 ? degrees + 360.0 : degrees;
                return true;
            }
        }

        /// <summary>
        /// The logo at the anchor: draws the cluster, is dragged to move it, and
        /// carries the context menu.
        /// </summary>
        internal sealed class Badge : UserInterfaceControl
        {
            private readonly ViewportControls _owner;
            private bool _dragging;
            private bool _moved;
            private PointF _grabOffset;
            private PointF _grabbedAnchor;

            private static DisplayBitmap _sprite;
            private static int _spritePixels;
            private const int Supersample = 4;
            private static string _svg;

            public Badge(ViewportControls owner)
                : base(new System.Drawing.Point(0, 0), new Size(1, 1))
            {
                _owner = owner;
            }

            protected override void OnDraw(DrawEventArgs e)
            {
                if (!Visible) return;

                RhinoViewport viewport = e.Display.Viewport;
                if (!IsActive(viewport?.ParentView)) return;

                Frame frame = _owner.Layout(viewport);
                int pixels = Math.Max(8, (int)Math.Round(_owner.Settings.Badge.Width));

                DisplayBitmap logo = Logo(pixels);
                if (logo != null)
                {
                    e.Display.DrawBitmap(logo,
                        (int)Math.Round(frame.Anchor.X - pixels * 0.5f),
                        (int)Math.Round(frame.Anchor.Y - pixels * 0.5f));
                }
                else
                {
                    DrawDotAt(e, frame.Anchor, pixels * 0.5f, Color.Gold);
                }

                _owner.DrawCluster(e, frame);
            }

            protected override bool IsMouseOver(MouseState m)
            {
                if (!Visible || !IsActive(m.View)) return false;
                // While a drag is in progress, the badge keeps the mouse even when the cursor
                // leaves its square.
                if (_dragging) return true;
                if (!TryCursor(m, out PointF cursor)) return false;

                Frame frame = _owner.Layout(m.View?.ActiveViewport);
                // The badge is hit-tested as a square, and it is never smaller than 12 px across.
                float half = Math.Max(6f, _owner.Settings.Badge.Width * 0.5f);
                return Math.Abs(cursor.X - frame.Anchor.X) <= half && Math.Abs(cursor.Y - frame.Anchor.Y) <= half;
            }

            protected override void OnMouseDown(MouseState m)
            {
                _dragging = false;
                _moved = false;

                if (IsMouseOver(m) && DragButton(m) && TryCursor(m, out PointF cursor))
                {
                    Frame frame = _owner.Layout(m.View?.ActiveViewport);
                    // The offset keeps the point under the cursor fixed relative to the anchor, so
                    // the badge does not jump to centre on the cursor when grabbed.
                    _grabOffset = new PointF(frame.Anchor.X - cursor.X, frame.Anchor.Y - cursor.Y);
                    // The anchor as drawn, clamped clear of the edges, so a click on a badge pulled
                    // in from the stored anchor is not taken for a move.
                    Size size = m.View?.ActiveViewport?.Size ?? new Size(0, 0);
                    _grabbedAnchor = size.Width > 0 && size.Height > 0
                        ? new PointF(frame.Anchor.X / size.Width, frame.Anchor.Y / size.Height)
                        : _owner.Anchor;
                    _dragging = true;
                }

                base.OnMouseDown(m);
            }

            protected override void OnMouseMove(MouseState m)
            {
                if (!_dragging)
                {
                    base.OnMouseMove(m);
                    return;
                }

                if (!ButtonHeld())
                {
                    EndDrag(m);
                    base.OnMouseMove(m);
                    return;
                }

                if (Follow(m)) m.View?.Redraw();
            }

            protected override void OnMouseUp(MouseState m)
            {
                EndDrag(m);
                base.OnMouseUp(m);
            }

            /// <summary>
            /// Move the anchor with the cursor. A drag counts as a move, rather than a
            /// click, once the anchor has gone more than 1% of the viewport.
            /// </summary>
            private bool Follow(MouseState m)
            {
                if (!TryCursor(m, out PointF cursor)) return false;

                PointF before = _grabbedAnchor;
                bool moved = _owner.MoveTo(new PointF(cursor.X + _grabOffset.X, cursor.Y + _grabOffset.Y), m.View?.ActiveViewport);
                PointF now = _owner.Anchor;

                // Measured against the anchor at the grab, not the previous move, so a slow drag
                // still counts once it has gone more than 1% in total.
                if (!_moved && (Math.Abs(now.X - before.X) > 0.01f || Math.Abs(now.Y - before.Y) > 0.01f))
                    _moved = true;

                return moved;
            }

            private void EndDrag(MouseState m)
            {
                if (!_dragging) return;

                _dragging = false;
                // Applies the final cursor position before the drag ends, so the reported anchor
                // is where the button was let go.
                Follow(m);
                m.View?.Redraw();

                // Only a real move raises AnchorMoved, and it is raised once per drag rather than
                // on every step.
                if (_moved) _owner.Settle();
            }

            protected override void OnMouseClick(MouseState m)
            {
                // A click that ends a drag of the badge is swallowed, so moving the badge never
                // opens its menu.
                if (_moved)
                {
                    _moved = false;
                    return;
                }

                if (!IsMouseOver(m))
                {
                    base.OnMouseClick(m);
                    return;
                }

                if (m.Button == MouseButton.Right)
                    Menu();
            }

            protected override void OnMouseDoubleClick(MouseState m)
            {
                if (!IsMouseOver(m))
                {
                    base.OnMouseDoubleClick(m);
                    return;
                }

                _owner.ToggleCollapsed();
            }

            private static MenuItem Item(ControlCommand command)
            {
                // A command with children becomes a submenu, and its own Run is not used.
                if (command.Children != null)
                {
                    var parent = new ButtonMenuItem { Text = command.Label };
                    foreach (ControlCommand child in command.Children)
                    {
                        if (child == null) continue;
                        // A child with neither an action nor children of its own is skipped, so no
                        // item is added that would do nothing.
                        if (child.Run != null || child.Children != null)
                            parent.Items.Add(Item(child));
                    }
                    return parent;
                }

                if (command.Ticked.HasValue)
                {
                    var check = new CheckMenuItem { Text = command.Label, Checked = command.Ticked.Value };
                    Action turn = command.Run;
                    check.Click += (s, e) => turn();
                    return check;
                }

                var button = new ButtonMenuItem { Text = command.Label };
                Action run = command.Run;
                button.Click += (s, e) => run();
                return button;
            }

            private void Menu()
            {
                try
                {
                    var menu = new ContextMenu();

                    var collapse = new ButtonMenuItem { Text = _owner.Collapsed ? "Expand handles" : "Collapse handles" };
                    collapse.Click += (s, e) => _owner.ToggleCollapsed();

                    var hide = new ButtonMenuItem { Text = "Hide controls" };
                    hide.Click += (s, e) => _owner.Hide();

                    var appearance = new ButtonMenuItem { Text = "Customize appearance…" };
                    appearance.Click += (s, e) => _owner.ShowAppearanceDialog();

                    List<ControlCommand> commands = _owner.MenuCommands()
                        .Where(c => c != null && (c.Run != null || c.Children != null))
                        .ToList();

                    foreach (ControlCommand command in commands)
                        menu.Items.Add(Item(command));

                    if (commands.Count > 0)
                        menu.Items.Add(new SeparatorMenuItem());

                    foreach (ControlCommand command in _owner.MenuToolCommands()
                                 .Where(c => c != null && (c.Run != null || c.Children != null)))
                        menu.Items.Add(Item(command));

                    menu.Items.Add(collapse);
                    menu.Items.Add(hide);
                    menu.Items.Add(appearance);
                    menu.Show();
                }
                catch
                {
                    // If the menu cannot be built or shown, the controls are hidden rather than
                    // left on screen without a menu.
                    _owner.Hide();
                }
            }

            /// <summary>The logo rendered large from the embedded SVG and scaled down, cached per size.</summary>
            private static DisplayBitmap Logo(int pixels)
            {
                // Only one size is cached. A change of badge width rebuilds the sprite and
                // replaces the cached one.
                if (_sprite != null && _spritePixels == pixels) return _sprite;

                try
                {
                    string svg = LogoSvg();
                    if (svg == null) return null;

                    // Rendered at four times the size and then scaled down with bicubic filtering,
                    // which gives smoother edges than rendering at the final size.
                    Bitmap large = DrawingUtilities.BitmapFromSvg(svg, pixels * Supersample, pixels * Supersample);
                    if (large == null) return null;

                    var small = new Bitmap(pixels, pixels, PixelFormat.Format32bppArgb);
                    using (Graphics graphics = Graphics.FromImage(small))
                    {
                        // SourceCopy keeps the SVG's alpha as it is instead of blending it over an
                        // empty bitmap.
                        graphics.CompositingMode = CompositingMode.SourceCopy;
                        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                        graphics.SmoothingMode = SmoothingMode.HighQuality;
                        graphics.DrawImage(large, new Rectangle(0, 0, pixels, pixels));
                    }

                    large.Dispose();
                    // The sprite of the old size is released as this one replaces it.
                    _sprite?.Dispose();
                    _sprite = new DisplayBitmap(small);
                    _spritePixels = pixels;
                }
                catch
                {
                    // Any failure leaves no sprite, and the caller then draws a gold dot instead
                    // of the logo.
                    _sprite = null;
                }

                return _sprite;
            }

            private static string LogoSvg()
            {
                // The SVG text is read once and then kept. A failed or missing read leaves it
                // null, so the next call tries again.
                if (_svg != null) return _svg;

                try
                {
                    Assembly assembly = typeof(Badge).Assembly;
                    // Matched by the end of the resource name, so the default namespace prefix in
                    // front of it does not matter.
                    string name = assembly.GetManifestResourceNames()
                        .FirstOrDefault(n => n.EndsWith("CrowdControl_logo.svg", StringComparison.OrdinalIgnoreCase));
                    if (name == null) return null;

                    using (Stream stream = assembly.GetManifestResourceStream(name))
                    using (var reader = new StreamReader(stream))
                    {
                        _svg = reader.ReadToEnd();
                    }
                }
                catch
                {
                }

                return _svg;
            }
        }
    }
}
