using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using CrowdControl.UI;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace CrowdControl.Library
{
    /// <summary>
    /// A thumbnail of a library item, rendered with RhinoCommon's preview renderer into a
    /// shared headless document. Returns null whenever it can't render; the caller then falls
    /// back to its own drawing.
    /// </summary>
    internal static class ThumbnailRenderer
    {
        // A normalised bounds has its diagonal at exactly 2, which keeps the renderer's
        // stock zoom lined up.
        private const double NormalisedDiagonal = 2.0;

        // Capture bigger than the cell and scale down, so the edges come out smooth.
        private const int SuperSample = 3;
        /// <summary>
        /// This caps the captured square, so a large cell is not tripled past 1024 pixels.
        /// </summary>
        private const int MaxCapture = 1024;

        /// <summary>
        /// Keys ignore case, matching the case-insensitive file comparisons in LibraryManager.
        /// </summary>
        private static readonly Dictionary<string, Entry> Cache = new(StringComparer.OrdinalIgnoreCase);

        private sealed class Entry
        {
            public DateTime Stamp;            // file write time — a changed .3dm renders again
            public Eto.Drawing.Bitmap Image;
        }

        /// <summary>
        /// The rendered thumbnail, or null if it can't be produced. <paramref name="size"/> is
        /// the square the cell wants, in pixels.
        /// </summary>
        public static Eto.Drawing.Bitmap Get(LibraryItem item, int size)
        {
            // Cells smaller than 8 pixels get no thumbnail.
            if (item == null || size < 8) return null;
            // Nothing is rendered until the application is ready.
            if (!AppReady.Yes) return null;

            try
            {
                var stamp = File.GetLastWriteTimeUtc(item.FilePath);
                // Path and size together form the key, so one item shown at 64 and at 128 pixels
                // is cached twice.
                var key = item.FilePath + "|" + size;

                // A cached image is reused only while the file's write time is unchanged.
                if (Cache.TryGetValue(key, out var e) && e.Stamp == stamp) return e.Image;

                var bmp = Render(item, size);
                // Null results are cached too, so a failed render is not retried until the file
                // changes or Clear is called.
                Cache[key] = new Entry { Stamp = stamp, Image = bmp };
                return bmp;
            }
            catch
            {
                // An unhandled exception in a drawing callback takes Rhino down with it.
                return null;
            }
        }

        /// <summary>Forget the cached thumbnails.</summary>
        public static void Clear()
        {
            Cache.Clear();
        }

        private static Eto.Drawing.Bitmap Render(LibraryItem item, int size)
        {
            // Unit system Unset is passed because only the item's shape matters after normalising.
            var objects = item.ReadGeometry(UnitSystem.Unset);
            if (objects.Count == 0) return null;

            var attrs   = new List<ObjectAttributes>(objects.Count);
            var scene   = BoundingBox.Empty;
            foreach (var (geometry, attribute) in objects)
            {
                // The attributes are duplicated so the layer reset below does not touch the item's
                // own attributes.
                var a = (attribute ?? new ObjectAttributes()).Duplicate();
                a.LayerIndex = 0;   // the preview doc only has its default layer
                attrs.Add(a);

                // Invalid boxes are left out of the union, so they cannot spoil the framing.
                var box = geometry.GetBoundingBox(true);
                if (box.IsValid) scene.Union(box);
            }
            // Without a valid overall bounds there is nothing to frame, so no thumbnail is
            // produced.
            if (attrs.Count == 0 || !scene.IsValid) return null;

            // Frame the whole item, not each piece in isolation.
            var diagonal = scene.Min.DistanceTo(scene.Max);
            // The item is centred first and then scaled, so an item with a diagonal of 10 is
            // scaled by 0.2 to a diagonal of exactly 2.
            var focus    = Transform.Translation(-(Vector3d)scene.Center);
            // A point-sized item is only centred, which avoids dividing by a near-zero diagonal.
            if (diagonal > 1e-9)
                focus = Transform.Scale(Point3d.Origin, NormalisedDiagonal / diagonal) * focus;

            var normalised = new List<GeometryBase>(objects.Count);
            foreach (var (geometry, _) in objects)
            {
                // Copies are transformed so the geometry read from the file stays as it was.
                var g = geometry.Duplicate();
                g.Transform(focus);
                normalised.Add(g);
            }

            var doc = PreviewDoc();
            if (doc == null) return null;

            // A unique name keeps each preview definition from clashing in the shared document.
            var name = "ccpreview_" + Guid.NewGuid().ToString("N");
            var definition = doc.InstanceDefinitions.Add(name, string.Empty, Point3d.Origin,
                normalised, attrs);
            // A negative index means the definition could not be added.
            if (definition < 0) return null;

            try
            {
                var model = doc.InstanceDefinitions[definition];
                if (model == null) return null;

                // Build render meshes so the shaded preview has something to draw.
                foreach (var o in model.GetObjects())
                {
                    try
                    {
                        // A meshing failure on one object is ignored so the rest of the item still
                        // renders.
                        o.CreateMeshes(MeshType.Render, MeshingParameters.Default, false);
                    }
                    catch
                    {
                    }
                }

                // A surface flat in Z is seen edge-on in perspective and comes out as a sliver,
                // so bounds of near-zero height use the top view instead.
                var projection = IsFlat(scene)
                    ? DefinedViewportProjection.Top
                    : DefinedViewportProjection.Perspective;

                // A 64-pixel cell captures at 192; a 400-pixel cell would want 1200 and is capped
                // at 1024.
                var capture = Math.Min(MaxCapture, Math.Max(size, size * SuperSample));

                using var shot = model.CreatePreviewBitmap(projection, DisplayMode.Shaded, new System.Drawing.Size(capture, capture));
                if (shot == null) return null;
                // Given the cap, this holds only when the cell size is at least 1024; every other
                // capture is scaled down.
                if (shot.Width == size) return ToEto(shot);
                using var small = Downscale(shot, size);
                return ToEto(small);
            }
            catch
            {
                return null;
            }
            finally
            {
                // The definition is always removed, so the shared document does not accumulate
                // previews.
                try { doc.InstanceDefinitions.Delete(definition, true, true); } catch { }
            }
        }

        /// <summary>
        /// Footprints of 10 by 5 count as flat when the height is at most 0.01, a thousandth of the
        /// larger side.
        /// </summary>
        private static bool IsFlat(BoundingBox bbox)
        {
            var depth = bbox.Max.Z - bbox.Min.Z;
            var top   = Math.Max(bbox.Max.X - bbox.Min.X, bbox.Max.Y - bbox.Min.Y);
            return depth <= Math.Max(1e-9, top * 1e-3);
        }

        /// <summary>
        /// Reduce the renderer's capture to the cell size with high-quality bicubic filtering.
        /// </summary>
        private static System.Drawing.Bitmap Downscale(System.Drawing.Bitmap src, int size)
        {
            var bmp = new System.Drawing.Bitmap(size, size, PixelFormat.Format32bppArgb);
            using (var g = System.Drawing.Graphics.FromImage(bmp))
            {
                g.InterpolationMode  = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.SmoothingMode      = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                g.PixelOffsetMode    = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                g.DrawImage(src, new System.Drawing.Rectangle(0, 0, size, size));
            }
            return bmp;
        }

        /// <summary>
        /// The bitmap is passed through a PNG stream to become an Eto bitmap, so the caller can
        /// dispose the original.
        /// </summary>
        private static Eto.Drawing.Bitmap ToEto(System.Drawing.Bitmap shot)
        {
            if (shot == null) return null;
            using var ms = new MemoryStream();
            shot.Save(ms, ImageFormat.Png);
            ms.Position = 0;
            return new Eto.Drawing.Bitmap(ms);
        }

        // One headless document shared by every thumbnail.

        private static RhinoDoc _previewDoc;

        /// <summary>
        /// The document is rebuilt whenever it is missing, no longer headless, or cannot be
        /// queried.
        /// </summary>
        private static RhinoDoc PreviewDoc()
        {
            try { if (_previewDoc != null && _previewDoc.IsHeadless) return _previewDoc; }
            catch { _previewDoc = null; }

            try { _previewDoc = RhinoDoc.CreateHeadless(null); }
            catch { _previewDoc = null; }
            return _previewDoc;
        }
    }
}
