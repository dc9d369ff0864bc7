using System;
using System.IO;
using CrowdControl.Library;
using Eto.Drawing;
using Eto.Forms;
using Rhino;

namespace CrowdControl.UI
{
    // Shows a preview of the selected library item with its overall size
    // underneath, and repaints once the application reports it is ready.
    public class ThumbnailView : Drawable
    {
        const int Pad = 6;
        const int Caption = 15;
        const int Step = 32;

        // Smallest preview worth drawing.
        const int MinRender = 48;

        // Largest preview size requested, before screen scaling.
        const int MaxRender = 1024;

        LibraryItem _item;
        DateTime _stamp;

        // True when the last caption could not name the document's unit.
        public bool UnitPending { get; private set; }

        public ThumbnailView()
        {
            BackgroundColor = SystemColors.ControlBackground;
            AppReady.Ready += OnAppReady;
        }

        // Setting the same file again with an unchanged write time does not
        // repaint. Compare by path+stamp.
        public LibraryItem Item
        {
            get => _item;
            set
            {
                // Missing files and read failures both give DateTime.MinValue, so two failing
                // reads of one path compare equal and skip the repaint.
                DateTime stamp = Stamp(value);
                if (_item != null && value != null && stamp == _stamp &&
                    string.Equals(_item.FilePath, value.FilePath, StringComparison.OrdinalIgnoreCase))
                    return;
                _item = value;
                _stamp = stamp;
                Invalidate();
            }
        }

        static DateTime Stamp(LibraryItem item)
        {
            try
            {
                return string.IsNullOrEmpty(item?.FilePath)
                    ? DateTime.MinValue : File.GetLastWriteTimeUtc(item.FilePath);
            }
            catch { return DateTime.MinValue; }
        }

        string DimensionText()
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            Rhino.Geometry.BoundingBox box = _item == null
                ? Rhino.Geometry.BoundingBox.Empty
                : _item.BoundsIn(doc?.ModelUnitSystem ?? UnitSystem.Unset);

            // An empty item or unreadable bounds gives an invalid box, and the caption is then
            // left off.
            if (!box.IsValid) return null;

            double x = box.Max.X - box.Min.X;
            double y = box.Max.Y - box.Min.Y;
            double z = box.Max.Z - box.Min.Z;

            // In the document's own unit, so a file drawn in feet reads as
            // feet.
            string unit = "";
            try
            {
                string name = RhinoDoc.ActiveDoc?.GetUnitSystemName(true, false, true, true);
                if (!string.IsNullOrEmpty(name)) unit = " " + name;
            }
            catch { }

            // Set on every caption built, so it only describes the most recent paint.
            UnitPending = unit.Length == 0;
            return string.Format("{0:0.##} \u00D7 {1:0.##} \u00D7 {2:0.##}{3}", x, y, z, unit);
        }

        // The primary screen's pixel scale, kept to a sane range.
        static float ScreenScale()
        {
            try
            {
                float logical = (float)Screen.PrimaryScreen.LogicalPixelSize;
                // Scales outside 1 to 4 are treated as bad readings and fall back to 1.
                if (logical >= 1f && logical <= 4f) return logical;
            }
            catch { }
            return 1f;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Eto reports a zero alpha for a colour it could not resolve, so
            // the sentinel must not be used raw or the caption goes transparent.
            Color bg = BackgroundColor.A > 0 ? BackgroundColor : SystemColors.Control;
            Color fg = 0.299 * bg.R + 0.587 * bg.G + 0.114 * bg.B < 0.5
                ? Color.FromGrayscale(0.85f)
                : Color.FromGrayscale(0.20f);
            Font font = SystemFonts.Default(8);

            if (_item == null)
            {
                g.DrawText(font, fg, new PointF(Pad, Pad), "No object selected.");
                return;
            }

            // Both sizes can go negative in a small control; the MinRender check below catches
            // that before any drawing.
            int side = Width - Pad * 2;
            int drawH = Height - Pad * 2 - Caption;

            // Below this the captions collide with the preview, so the name is
            // all that is left to say.
            if (side < MinRender || drawH < MinRender)
            {
                g.DrawText(font, fg, new PointF(Pad, Pad), _item.Name);
                return;
            }

            int box = Math.Min(side, drawH);
            // Step the request size so only growth re-renders, and render in device pixels so
            // HiDPI stays crisp.
            int shown = Math.Min(MaxRender, Math.Max(MinRender, box / Step * Step));
            // A shown size of 128 at scale 1.5 asks for 192 device pixels; the 2048 cap holds even
            // when 1024 is scaled by 4.
            int render = Math.Min(2048, Math.Max(MinRender, (int)Math.Round(shown * ScreenScale())));

            var image = ThumbnailRenderer.Get(_item, render);
            // With no thumbnail to show, the name is drawn in its place and the caption is left
            // off.
            if (image == null) { g.DrawText(font, fg, new PointF(Pad, Pad), _item.Name); return; }
            // The square preview is centred in the area left above the caption.
            g.DrawImage(image, new RectangleF(Pad + (side - shown) / 2f, Pad + (drawH - shown) / 2f, shown, shown));

            string caption = DimensionText();
            if (caption != null)
            {
                SizeF size = g.MeasureString(font, caption);
                // Kept at least Pad from the left, so a caption wider than the control is cut off
                // on the right, never the left.
                float x = Math.Max(Pad, (Width - size.Width) / 2f);
                g.DrawText(font, fg, new PointF(x, Height - Caption), caption);
            }
        }

        // Repaint on the UI thread once the application is ready.
        void OnAppReady(object s, EventArgs e)
        {
            // Ready may be raised off the UI thread, so the repaint is marshalled; failures are
            // dropped because there is nothing to draw yet.
            try { Eto.Forms.Application.Instance.AsyncInvoke(Invalidate); } catch { }
        }
    }
}
