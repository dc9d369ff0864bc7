using System;
using Eto.Drawing;
using Eto.Forms;

namespace CrowdControl.UI
{
    // The little arrow pair at the end of every spinner box. One click steps the
    // value a touch and shows the arrow. Press and hold and drag up or down and
    // the value runs up or down by one step for every few pixels dragged.
    // Dragging reads the mouse position every few milliseconds rather than waiting
    // for a move event, so it stays smooth across big distances.
    //
    // Right-click opens the menu for choosing how much a step is worth.
    public class Spinner : Drawable
    {
        // How far the mouse travels for one step of the drag.
        const int PixelsPerStep = 4;

        // The mouse position is read at a fixed rate rather than on every move event.
        const double PollSeconds = 0.03;

        readonly NumberBox _field;
        readonly UITimer _drag;

        int  _pressed;     // 1 = up arrow held, -1 = down arrow, 0 = neither
        int  _anchorY;     // mouse height when the drag began
        int  _appliedSteps; // steps already applied for the current drag
        bool _dragged;     // has the mouse actually moved during this press

        public Spinner(NumberBox field)
        {
            _field = field ?? throw new ArgumentNullException(nameof(field));

            Width  = 13;
            Height = 20;
            ToolTip = "Click to step the value, or drag up and down to change it. " +
                "Right-click to choose how much a step is.";

            _drag = new UITimer { Interval = PollSeconds };
            _drag.Elapsed += (s, e) => Follow();

            // Repaint whenever the box gains or loses the keyboard.
            _field.GotFocus  += (s, e) => Invalidate();
            _field.LostFocus += (s, e) => Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;

            // A zero alpha here means Eto handed over its sentinel rather than a
            // real colour, so fall back to the platform wash the controls beside
            // these use rather than drawing a transparent triangle.
            Color bg = BackgroundColor.A > 0
                ? BackgroundColor
                : SystemColors.ControlBackground;
            // Eto colour channels run from 0 to 1, so this weighted luminance is compared against
            // the midpoint 0.5; a mid grey of 0.4 on every channel scores 0.4 and counts as dark.
            bool dark = 0.299 * bg.R + 0.587 * bg.G + 0.114 * bg.B < 0.5;

            // Light on dark, dark on light, with a greyer tone when there is
            // nothing to step, and the system highlight under a press so the
            // pair still reads as two halves of one control.
            Color idle = Enabled
                ? (dark ? Color.FromGrayscale(0.80f) : Color.FromGrayscale(0.35f))
                : (dark ? Color.FromGrayscale(0.45f) : Color.FromGrayscale(0.70f));
            Color active = SystemColors.Highlight;

            float h = Height;
            float cx = Width / 2f;
            float mid = h / 2f;
            float baseGap = 1.6f;
            float depth = 2.8f;
            float half = 3.2f;

            float up   = mid - baseGap;
            float down = mid + baseGap;

            var upTri = new PointF[]
            {
                new PointF(cx, up - depth),
                new PointF(cx - half, up),
                new PointF(cx + half, up)
            };
            var downTri = new PointF[]
            {
                new PointF(cx, down + depth),
                new PointF(cx - half, down),
                new PointF(cx + half, down)
            };

            g.FillPolygon(_pressed > 0 ? active : idle, upTri);
            g.FillPolygon(_pressed < 0 ? active : idle, downTri);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (!Enabled) { base.OnMouseDown(e); return; }

            if (e.Buttons.HasFlag(MouseButtons.Alternate))
            {
                _field.StepMenu().Show(this);
                e.Handled = true;
                return;
            }

            // The upper half of the control is the up arrow; with a height of 20, a press at Y 9
            // steps up and one at Y 10 steps down.
            _pressed = e.Location.Y < Height / 2f ? 1 : -1;
            // Screen coordinates rather than the event's local point, because the drag is followed
            // by polling Mouse.Position, which reports screen space.
            _anchorY = (int)Mouse.Position.Y;
            _appliedSteps = 0;
            _dragged = false;
            Invalidate();

            // Hold is called before any Nudge in this press, and Release calls Settle only when a
            // press was live, so each Hold gets exactly one Settle.
            _field.Hold();
            _drag.Start();
            e.Handled = true;
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            Release();
            base.OnMouseUp(e);
        }

        void Follow()
        {
            if (_pressed == 0) { _drag.Stop(); return; }

            // If the button came up without us hearing about it, stop rather than
            // stepping forever. The up event is the normal path, but a drag that
            // ends over another window can swallow it.
            if (!Mouse.Buttons.HasFlag(MouseButtons.Primary)) { Release(); return; }

            // Screen Y grows downward, so moving the mouse up gives a positive distance and steps
            // the value up.
            int travelled = _anchorY - (int)Mouse.Position.Y;
            // Integer division truncates toward zero, so 7 pixels up gives 1 step and 7 pixels
            // down gives -1; neither direction crosses a step early.
            int wanted = travelled / PixelsPerStep;

            // Repeated polls with no new whole step change nothing, so a drag that barely moves
            // still counts as a click on release.
            if (wanted == _appliedSteps) return;

            if (!_dragged) _dragged = true;

            // Only the difference since the last poll is applied, because a drag back toward the
            // anchor has to undo steps already given.
            int change = wanted - _appliedSteps;
            _appliedSteps = wanted;
            _field.Nudge(change);
        }

        void Release()
        {
            // The timer stops first so a tick between these resets cannot nudge with state half
            // cleared.
            _drag.Stop();

            // A press that never moved is a click, and a click is one step.
            if (_pressed != 0 && !_dragged) _field.Nudge(_pressed);

            // Read before _pressed is zeroed; a Release arriving from both the poll and the
            // mouse-up event settles only once.
            bool lastPressed = _pressed != 0;
            _pressed = 0;
            _appliedSteps = 0;
            _dragged = false;
            Invalidate();

            if (lastPressed) _field.Settle();
        }
    }
}
