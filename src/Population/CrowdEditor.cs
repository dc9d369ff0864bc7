using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CrowdControl.Arrangement;
using CrowdControl.Library;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace CrowdControl.Population
{
    /// <summary>
    /// Working back on a crowd after the first Populate: re-find its base and its live region and rebuild the
    /// members to match.
    /// </summary>
    public static class CrowdEditor
    {
        /// <summary>
        /// Whose live region this crowd wraps around.
        /// </summary>
        /// <remarks>
        /// True when the diagram picked its whole base or a selection of its faces. It is that idea that decides,
        /// never whether the region id is empty.
        /// </remarks>
        public static bool PartOfObject(CrowdData data) => data != null && (data.WholeBase || (data.RegionFaces is { Count: > 0 }));

        public static Curve? ResolveRegion(RhinoDoc doc, Guid regionId, bool partOfObject, Curve? saved, out string? error)
        {
            error = null;
            if (partOfObject)
            {
                // Nothing of its own here, so there is nothing to substitute: either its base is still in the document or
                // the crowd has to say so rather than quietly wrapping around whatever else is nearby.
                if (regionId != Guid.Empty && doc?.Objects.FindId(regionId) is null) error = "The region object is no longer in the document.";
                // Success and failure both return null here; only the error tells them apart, and
                // an empty region id is not treated as an error.
                return null;
            }
            if (regionId == Guid.Empty)
            {
                // A crowd saved without a region id falls back on the curve it stored in full, and
                // that saved curve is not checked for being closed.
                if (saved is not null) return saved;
                error = "No region — select a closed planar curve.";
                return null;
            }
            // The id has to resolve to a curve; any other kind of object under that id counts as
            // gone.
            if (doc?.Objects.FindId(regionId) is not { Geometry: Curve live })
            {
                error = "The region curve is no longer in the document.";
                return null;
            }
            if (!live.IsClosed)
            {
                error = "The region curve must be closed.";
                return null;
            }
            return live;
        }

        /// <summary>The live region a crowd and its saved diagram point to.</summary>
        public static Curve? ResolveRegion(RhinoDoc doc, CrowdData? data, out string? error)
        {
            error = null;
            if (data is null) return null;
            return ResolveRegion(doc, data.RegionId, PartOfObject(data), data.RegionCurve, out error);
        }

        /// <summary>The arrangement a stored diagram builds, whatever version wrote it.</summary>
        public static IArrangement Arrangement(CrowdData data)
        {
            ChoiceOf(data, out var pattern, out var fit);
            return ArrangementChoice.Resolve(pattern, fit);
        }

        /// <summary>The two arrangement choices a stored diagram made — pattern and fit, apart.</summary>
        /// <remarks>
        /// The key when it is there; when it is not (a diagram an old copy wrote) they are read off the saved mode,
        /// so an old diagram reopens showing the POSITIONING it built rather than a generic grid.
        /// </remarks>
        public static void ChoiceOf(CrowdData? data, out ArrangementPattern pattern, out ArrangementFit fit)
        {
            // A key that is present but unreadable falls back on the saved mode, the same as a key
            // that is missing.
            if (data is not null && ArrangementChoice.TryFromKey(data.ArrangementKey, out pattern, out fit)) return;
            pattern = ArrangementChoice.FromPackMode(data?.Mode ?? PackMode.Grid);
            fit = ArrangementFit.Flat;
        }

        /// <summary>Whether a stored diagram fits each member to the surface.</summary>
        public static bool UsesSurfaceUv(CrowdData? data)
        {
            ChoiceOf(data, out _, out var fit);
            return ArrangementChoice.IsUv(fit);
        }

        /// <summary>The region curve to rebuild against — the guide moved, swept, morphed or scaled in the document wins by id.</summary>
        /// <remarks>
        /// A curve that is no longer there, or a crowd saved before the ids existed, falls back on the driving curve it
        /// wrote in full.
        /// </remarks>
        public static Curve? LiveGuide(RhinoDoc doc, CrowdData? data) =>
            data is null ? null
            : (data.GuideId != Guid.Empty && doc?.Objects.FindId(data.GuideId)?.Geometry is Curve live ? live : data.GuideCurve);

        /// <summary>The live attractor geometry from ids — translated, scaled, reshaped, rotated (lines) included.</summary>
        public static List<GeometryBase> LiveAttractors(RhinoDoc doc, CrowdData? data)
        {
            var found = new List<GeometryBase>();
            if (doc is null || data?.AttractorRefs is null) return found;
            foreach (var reference in data.AttractorRefs)
            {
                var live = reference.Resolve(doc);
                if (live is not null) found.Add(live);
            }
            return found;
        }

        /// <summary>A curve's shape, decimal for decimal — bounds, endpoints, midpoint and span count.</summary>
        public static string? CurveFingerprint(Curve? curve)
        {
            if (curve is null) return null;
            var bb = curve.GetBoundingBox(true);
            var domain = curve.Domain;
            var at_start = curve.PointAtStart;
            // The midpoint is taken at half the domain, not at half the arc length.
            var at_middle = curve.PointAt(domain.ParameterAt(0.5));
            var at_end = curve.PointAtEnd;
            // The invariant culture keeps the decimal separator fixed, so the same curve yields
            // the same text on any machine.
            return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "{0:F6},{1:F6},{2:F6}|{3:F6},{4:F6},{5:F6}|{6:F6},{7:F6},{8:F6}|{9:F6},{10:F6},{11:F6}|{12:F6},{13:F6},{14:F6}|{15}",
                bb.Min.X, bb.Min.Y, bb.Min.Z, bb.Max.X, bb.Max.Y, bb.Max.Z,
                at_start.X, at_start.Y, at_start.Z, at_middle.X, at_middle.Y, at_middle.Z,
                at_end.X, at_end.Y, at_end.Z, curve.SpanCount);
        }

        /// <summary>Every shaping input's live shape — region, base, guide and attractors in one fingerprint.</summary>
        public static string? LinkFingerprint(RhinoDoc doc, CrowdData? data)
        {
            if (doc is null || data is null) return null;
            // Only the live guide is fingerprinted, never the saved fallback curve, so a guide
            // removed from the document drops out and its part turns to "-".
            var guide = data.GuideId != Guid.Empty ? (doc.Objects.FindId(data.GuideId)?.Geometry as Curve) : null;
            var guides = CurveFingerprint(guide);
            var attractors = AttractorFingerprint(doc, data.AttractorRefs);
            var region = RegionFingerprint(doc, data.RegionId);
            var surface = BaseOfCrowdFingerprint(doc, data);
            // Null only when all four inputs are absent; otherwise each absent part reads as "-",
            // so the "||" separators stay put and one input cannot pass for another.
            return guides is null && attractors is null && region is null && surface is null ? null
                : $"{region ?? "-"}||{surface ?? "-"}||{guides ?? "-"}||{attractors ?? "-"}";
        }

        /// <summary>The live region's fingerprint, so a change to the region itself is noticed too.</summary>
        public static string? RegionFingerprint(RhinoDoc doc, Guid regionId)
        {
            if (doc is null || regionId == Guid.Empty) return null;
            var geometry = doc.Objects.FindId(regionId)?.Geometry;
            if (geometry is null) return null;
            // Whole base: the base's id is all the crowd remembers, so its SHAPE fingerprints like any surface would.
            return geometry is Curve curve ? CurveFingerprint(curve) : ShapeOfBase(geometry);
        }

        /// <summary>What the crowd is built ON — except that a base which is also the crowd's own region reports no shape of its own.</summary>
        public static string? BaseOfCrowdFingerprint(RhinoDoc doc, CrowdData? data)
        {
            if (doc is null || data is null || data.BaseId == Guid.Empty) return null;
            var obj = doc.Objects.FindId(data.BaseId);
            if (obj is null) return null;
            var wraps_out_of_its_region = data.BaseId == data.RegionId;
            // A base that is also the region is already fingerprinted by RegionFingerprint, so its
            // shape is left out here to keep one edit from counting twice.
            if (!UsesSurfaceUv(data)) return wraps_out_of_its_region ? null : ShapeOfBase(obj.Geometry);
            // Fitted to the surface: the layout is watched as well, and the shape only when the base is not the region.
            return (wraps_out_of_its_region ? "" : ShapeOfBase(obj.Geometry)) + "|" + (LayoutFingerprint(obj) ?? "-");
        }

        /// <summary>Whether this crowd has a base and fits its members to that base's unwrap.</summary>
        public static bool WatchesUnwrap(CrowdData? data) => data is not null && data.BaseId != Guid.Empty && UsesSurfaceUv(data);

        /// <summary>The base's unwrap alone.</summary>
        public static string? UnwrapFingerprint(RhinoDoc doc, CrowdData? data)
        {
            if (doc is null || !WatchesUnwrap(data)) return null;
            var obj = doc.Objects.FindId(data!.BaseId);
            return obj is null ? null : LayoutFingerprint(obj);
        }

        /// <summary>Every attractor's live bounds, so a magnet moving OR growing is noticed.</summary>
        public static string? AttractorFingerprint(RhinoDoc doc, IReadOnlyList<AttractorRef> references)
        {
            if (doc is null || references is null || references.Count == 0) return null;
            var text = new StringBuilder();
            foreach (var reference in references)
            {
                var obj = doc.Objects.FindId(reference.Id);
                // A vanished attractor writes a marker instead of being skipped, so removing one
                // changes the fingerprint.
                if (obj is null) { text.Append("gone;"); continue; }
                // An edge reference resolves to the edge alone, so only that edge's bounds are
                // watched and not the whole object's.
                var geometry = reference.IsEdge ? reference.Resolve(doc) : obj.Geometry;
                var bb = geometry?.GetBoundingBox(false) ?? BoundingBox.Empty;
                // The runtime serial is part of each entry, so the same id brought back as a new
                // object still changes the fingerprint.
                text.Append(obj.RuntimeSerialNumber).Append(':').Append(bb.IsValid ? $"{bb.Min:F4}/{bb.Max:F4}" : "-").Append(';');
            }
            return text.ToString();
        }

        /// <summary>
        /// The base an existing crowd still points at. None when the crowd anchors to no object at all — then there is
        /// nothing to fit and Populate falls back to wrapping the region curve itself.
        /// </summary>
        public static BaseSurface? BaseFor(RhinoDoc? doc, CrowdData? data, BaseSurface? known = null) => BaseFor(doc, data?.BaseId ?? Guid.Empty, known);

        public static BaseSurface? BaseFor(RhinoDoc? doc, Guid baseId, BaseSurface? known = null)
        {
            if (baseId == Guid.Empty) return null;
            var obj = doc?.Objects.FindId(baseId);
            // A base missing from the document falls back on whatever the caller already held,
            // which may itself be null.
            if (obj is null) return known;
            // Handing back the caller's own surface when it still describes the object keeps the
            // unwrap it already built, rather than rebuilding it and dropping the cached drapes.
            if (known is not null && known.Describes(obj)) return known; // the base just edited makes its own unwrap
            var surface = BaseSurface.FromObject(obj);
            // An object that cannot be read as a base surface keeps the caller's version; the
            // caches are cleared only once a new surface has actually been built.
            if (surface is null) return known;
            // A freshly built base makes every cached drape and sheet stale, so both caches are
            // cleared before the new surface is handed out.
            UvDrape.Forget();
            UvSheets.Forget();
            return surface;
        }

        /// <param name="replace">
        /// Previous members to recycle.
        /// </param>
        public static PopulateOptions Options(RhinoDoc doc, CrowdData data, BaseSurface? baseSurface, IReadOnlyList<Guid> replace, Guid crowdId) => new()
        {
            SpacingX = data.SpacingX,
            SpacingY = data.SpacingY,
            Scale = data.Scale,
            Offset = data.Offset,
            Depth = data.Depth,
            RowDirection = data.RowDirection,
            RegionSeed = data.RegionSeed,
            WholeBase = data.WholeBase,
            RegionFaces = (data.RegionFaces is { Count: > 0 } ? new List<int>(data.RegionFaces) : null),
            RegionId = data.RegionId,
            GuideCurve = LiveGuide(doc, data),
            UseSurfaceUv = UsesSurfaceUv(data),
            Base = baseSurface,
            Rotation = data.Rotation,
            RotationAngle = data.RotationAngle,
            Seed = data.Seed,
            KeepInside = data.KeepInside,
            Order = data.Order,
            FillGaps = data.FillGaps,
            SizeToFit = data.SizeToFit,
            Attractors = LiveAttractors(doc, data),
            AttractorScaleX = data.AttractorScaleX,
            AttractorScaleY = data.AttractorScaleY,
            AttractorScaleZ = data.AttractorScaleZ,
            AttractorReach = data.AttractorReach,
            Deform = data.Deform,
            WrapTolerance = data.WrapTolerance,
            Replace = replace,
            CrowdId = crowdId,
        };

        /// <summary>
        /// Rebuilds an existing crowd's members from its current shaping controls (and the region curve, if it changed):
        /// the replay behind Crowd Editor's Apply.
        /// </summary>
        public static bool Rebuild(RhinoDoc doc, CrowdData data, LibraryManager library,
            out string? message, Action<string, double>? progress = null, Func<bool>? cancelled = null,
            BaseSurface? known = null)
        {
            message = null;
            if (doc is null || data is null || data.CrowdId == Guid.Empty) return false;

            var item = library?.FindByKey(data.ItemKey);
            if (item is null)
            {
                message = $"'{LibraryManager.NameFromKey(data.ItemKey)}' is no longer in the library — crowd left as is.";
                return false;
            }

            // Region, resolved the one way Populate itself resolves one — an object-part crowd wraps its base, so it
            // is not looked up as a curve.
            var curve = ResolveRegion(doc, data, out var regionError);
            // A null curve is acceptable only for an object-part crowd whose base is still
            // present, because ResolveRegion returns null there on success too; the error being
            // null is what tells the two cases apart.
            if (curve is null && !(PartOfObject(data) && regionError is null))
            {
                message = string.IsNullOrEmpty(regionError) ? "That crowd has no region to rebuild against. Crowd left as is."
                                                            : $"{regionError} Crowd left as is.";
                return false;
            }

            var members = CrowdStore.FindMembers(doc, data.CrowdId);
            if (members.Count == 0)
            {
                message = "That crowd's members are gone — press Populate to rebuild it.";
                return false;
            }

            // Callers can hand us `known`, the base they already hold.
            var baseSurface = BaseFor(doc, data, known);
            // With no base, only a planar region curve can still be rebuilt against, since nothing
            // else gives the members a surface to sit on; an object-part crowd whose base is gone
            // has a null curve and stops here.
            if (baseSurface is null && (curve is null || !curve.IsPlanar(doc.ModelAbsoluteTolerance)))
            {
                message = "This crowd's base object is missing — crowd left as is.";
                return false;
            }

            // Rebuilt from the STORED choice (key, not its words), so a diagram reopened on a later build places
            // exactly what it was built with.
            var backend = Arrangement(data);
            // The existing members are passed as the set to replace, so the rebuild reuses them
            // rather than adding a second crowd beside them.
            var options = Options(doc, data, baseSurface, members, data.CrowdId);
            options.Progress = progress;
            options.Cancelled = cancelled;

            uint undo;
            // If the undo record cannot be opened, undo is set to 0, the rebuild runs without one,
            // and the finally block skips closing it.
            try { undo = doc.BeginUndoRecord("Crowd Control: adjust arrangement"); }
            catch { undo = 0; }

            try
            {
                var result = Populator.Populate(doc, curve, item, backend, options);
                if (!result.Ok)
                {
                    message = result.Error;
                    return false;
                }
                // A cancelled run still counts as Ok and is saved, but with Deform switched off so
                // that the stored diagram matches what was actually placed.
                if (result.Cancelled) data.Deform = false;

                CrowdStore.Save(doc, data);

                message = $"Updated {result.Count} × '{item.Name}'.";
                return true;
            }
            finally
            {
                if (undo != 0) { try { doc.EndUndoRecord(undo); } catch { } }
            }
        }

        /// <summary>
        /// Everything a crowd arranges or fits onto: the object's runtime serial, the surface's shape and the layout
        /// its texture mappings give it — not merely which object holds it.
        /// </summary>
        public static string? BaseFingerprint(RhinoObject? obj)
        {
            if (obj is null) return null;
            // Any exception from the shape or layout read yields null instead of a partial
            // fingerprint.
            try { return $"{obj.RuntimeSerialNumber}|{ShapeOfBase(obj.Geometry)}|{LayoutFingerprint(obj)}"; }
            catch { return null; }
        }

        /// <summary>
        /// The base's SHAPE: its bounding box plus an even sample of its vertices.
        /// </summary>
        /// <remarks>
        /// The bounding box alone is blind to an edit that keeps the overall extents, so the vertices are sampled too.
        /// </remarks>
        public static string ShapeOfBase(GeometryBase? geometry)
        {
            if (geometry is null) return "";
            var bb = geometry.GetBoundingBox(true);
            var sb = new StringBuilder();
            void Sample(int count, Func<int, Point3d> at)
            {
                // The count is written even when it is zero, so a geometry that gains or loses
                // vertices always changes the text.
                sb.Append('|').Append(count);
                if (count <= 0) return;
                // Taking every stride-th vertex keeps roughly ShapeSamples points, or up to twice
                // that. For example, 50 vertices give a stride of 2 and 25 samples, while 10
                // vertices give a stride of 1 and all 10.
                var stride = Math.Max(1, count / ShapeSamples);
                for (int i = 0; i < count; i += stride)
                {
                    var p = at(i);
                    // The numbers are formatted with the current culture here, unlike
                    // CurveFingerprint, so the text is stable only on one machine's settings.
                    sb.Append('|').Append(p.X.ToString("F5")).Append(',').Append(p.Y.ToString("F5")).Append(',').Append(p.Z.ToString("F5"));
                }
            }
            if (bb.IsValid) sb.Append(bb.Min.X.ToString("F5")).Append(',').Append(bb.Min.Y.ToString("F5")).Append(',').Append(bb.Min.Z.ToString("F5"))
                               .Append(';').Append(bb.Max.X.ToString("F5")).Append(',').Append(bb.Max.Y.ToString("F5")).Append(',').Append(bb.Max.Z.ToString("F5"));
            try
            {
                switch (geometry)
                {
                    case Mesh mesh:
                        Sample(mesh.Vertices.Count, i => mesh.Vertices[i]);
                        break;
                    case Brep brep:
                        Sample(brep.Vertices.Count, i => brep.Vertices[i].Location);
                        break;
                    case SubD subd:
                        // A proxy mesh of the SubD is sampled; without one, only its vertex count is recorded.
                        var net = Mesh.CreateFromSubD(subd, 0);
                        if (net is not null) Sample(net.Vertices.Count, i => net.Vertices[i]);
                        else sb.Append('|').Append(subd.Vertices.Count);
                        break;
                    case Extrusion extrusion:
                        // An extrusion contributes only its box centre, so an edit that keeps both
                        // its bounds and its centre goes unnoticed.
                        Sample(1, _ => extrusion.GetBoundingBox(true).Center);
                        break;
                }
            }
            catch { /* sample nothing rather than fail the watch */ }
            return sb.ToString();
        }

        /// <summary>
        /// The unwrap the members are fitted across: each texture channel's mapping — type, id, transforms — and a
        /// sample of its mapping mesh's coordinates.
        /// </summary>
        public static string? LayoutFingerprint(RhinoObject obj)
        {
            try
            {
                var channels = obj.GetTextureChannels();
                if (channels is null || channels.Length == 0) return null;
                var text = new StringBuilder();
                foreach (var channel in channels)
                {
                    var mapping = obj.GetTextureMapping(channel, out var transform);
                    if (mapping is null) continue;
                    text.Append(channel).Append('|').Append(mapping.MappingType).Append('|').Append(mapping.Id);
                    // These are hash codes rather than the values themselves, so two different
                    // transforms could in principle produce the same text.
                    text.Append('|').Append(transform.GetHashCode()).Append('|').Append(mapping.UvwTransform.GetHashCode())
                        .Append('|').Append(mapping.PrimitiveTransform.GetHashCode());
                    // A mapping with no mesh still ends its entry with "//", so the channels that
                    // follow stay separated.
                    if (!mapping.TryGetMappingMesh(out var layout) || layout is null) { text.Append("//"); continue; }
                    var uv_count = layout.TextureCoordinates.Count;
                    text.Append('|').Append(layout.Vertices.Count).Append('|').Append(uv_count);
                    // Sampled U,V values, each paired with its vertex position where there is one.
                    for (int i = 0; i < ShapeSamples && uv_count > 0; i++)
                    {
                        // Samples are spread evenly across the whole coordinate list. For example,
                        // 100 coordinates and 24 samples take indices 0, 4, 8, 12 and so on up to
                        // 95; the long cast keeps i times count from overflowing.
                        var j = (int)((long)i * uv_count / ShapeSamples);
                        var uv = layout.TextureCoordinates[j];
                        text.Append('|').Append(uv.X.ToString("F5")).Append(',').Append(uv.Y.ToString("F5"));
                        // Texture coordinates may outnumber the vertices, so a position is added
                        // only when that index has one.
                        if (j < layout.Vertices.Count)
                        {
                            var p = layout.Vertices[j];
                            text.Append(':').Append(p.X.ToString("F4")).Append(',').Append(p.Y.ToString("F4"));
                        }
                    }
                    text.Append("//");
                }
                return text.Length == 0 ? null : text.ToString();
            }
            catch { return null; }
        }

        /// <remarks>Shared by ShapeOfBase and LayoutFingerprint.</remarks>
        private const int ShapeSamples = 24;
    }
}
