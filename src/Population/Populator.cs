using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using CrowdControl.Arrangement;
using CrowdControl.Library;
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;

namespace CrowdControl.Population
{
    /// <summary>
    /// The workhorse: drops a library object into a closed region as a tiled crowd.
    /// </summary>
    public static class Populator
    {
        private const string LayerName = "Crowd Control";
        private const string DefPrefix = "CrowdControl_";

        /// <summary>
        /// A hard ceiling on how many members a single populate may create. A tiny spacing
        /// over a large region can otherwise try to place tens of thousands of copies and
        /// freeze Rhino; this guards against that.
        /// </summary>
        public const int MaxMembers = 25000;

        /// <summary>Nesting depth of <see cref="Populate"/>; non-zero while a crowd is being added.</summary>
        internal static int Adding;

        /// <summary>The share of the crowd's footprint that attractor reach defaults to when none is given.</summary>
        private const double AutoReachShare = 0.25;

        /// <summary>How many times the fitting distance a member looks for its nearest neighbour.</summary>
        private const double SizeReach = 2.5;

        private const double SmallestSize = 0.5;
        private const double LargestSize = 1.5;

        /// <summary>
        /// Places <paramref name="item"/> into <paramref name="region"/>.
        /// Runs on the Rhino UI thread only: it adds document objects and instance
        /// definitions. Creates an undo record so the whole operation undoes in one step.
        /// </summary>
        public static PopulateResult Populate(RhinoDoc doc, Curve region, LibraryItem item, IArrangement arrangement,
                                              PopulateOptions opts)
        {
            Adding++;
            try
            {
                return Populated(doc, region, item, arrangement, opts);
            }
            finally
            {
                // The finally clause lowers the depth even when Populated throws. The clamp keeps
                // it from ever going below zero, so Adding stays non-zero only while a populate is
                // actually running.
                Adding = Math.Max(0, Adding - 1);
            }
        }

        private static PopulateResult Populated(RhinoDoc doc, Curve region, LibraryItem item, IArrangement arrangement,
                                                PopulateOptions opts)
        {
            if (doc == null)
                return PopulateResult.Fail("No active document.");

            // A region is required unless the base supplies one — a crowd over the whole
            // surface, or over a set of its faces.
            bool wholeBase = opts?.WholeBase == true && opts.Base != null;
            // Chosen faces only count when there is a base for them to belong to.
            bool derivedRegion = opts?.RegionFaces != null && opts.RegionFaces.Count > 0 && opts.Base != null;
            if (region == null && !wholeBase && !derivedRegion)
                return PopulateResult.Fail("No region curve.");

            if (item == null)
                return PopulateResult.Fail("No library object selected.");

            if (arrangement == null)
                return PopulateResult.Fail("No arrangement selected.");

            opts = opts ?? new PopulateOptions();
            double tol = doc.ModelAbsoluteTolerance;
            bool useBase = wholeBase;
            // By this point the check above guarantees a non-null region whenever neither base
            // mode applies. A null opts left both base flags false, so the region is required then
            // too.
            if (!useBase && !derivedRegion && !region.IsClosed)
                return PopulateResult.Fail("The region curve must be closed.");

            // The plane to tile onto: the region's own when it is planar, otherwise one fitted
            // to it.
            Plane plane;
            // The region as it lies in that plane: the same curve when it is planar, its
            // flattened twin otherwise.
            Curve flatRegion = region;
            List<(GeometryBase geo, ObjectAttributes attr)> geo;
            BoundingBox box;

            if (useBase || derivedRegion)
            {
                // The frame is centred on the base, facing up.
                BoundingBox baseBox = opts.Base.Mesh?.GetBoundingBox(accurate: true) ?? BoundingBox.Empty;
                // An empty or missing base mesh gives an invalid box, and the frame then sits at
                // the world origin.
                plane = StableFrame(new Plane(baseBox.IsValid ? baseBox.Center : Point3d.Origin, Vector3d.ZAxis));
                flatRegion = null;
            }
            else if (region.TryGetPlane(out plane, tol))
            {
                plane = StableFrame(plane);
            }
            else if (opts.Base != null)
            {
                // A non-planar region: frame it against a fitted plane and pack its projection
                // onto that plane.
                if (!TryFitPlane(region, out plane))
                    return PopulateResult.Fail("Could not fit a plane to the region curve.");
                plane = StableFrame(plane);

                // The original curve is still passed on as RegionOnSurface. Only the packing uses
                // this flattened copy.
                flatRegion = Curve.ProjectToPlane(region, plane);
                if (flatRegion == null)
                    return PopulateResult.Fail("Could not flatten the region curve for packing.");
            }
            else
            {
                return PopulateResult.Fail("A non-planar region needs a base object to sit on.");
            }

            // The geometry is read in the document's units, so the footprint and tolerances below
            // share one scale.
            geo = item.ReadGeometry(doc.ModelUnitSystem);
            if (geo.Count == 0)
                return PopulateResult.Fail($"Library object '{item.Name}' is empty or unreadable.");

            box = BoundingBox.Empty;
            foreach (var g in geo)
            {
                BoundingBox b = g.geo.GetBoundingBox(accurate: true);
                if (b.IsValid)
                    box.Union(b);
            }
            if (!box.IsValid)
                return PopulateResult.Fail($"Library object '{item.Name}' has no measurable size.");

            double width = box.Max.X - box.Min.X;
            double depth = box.Max.Y - box.Min.Y;
            // A zero-width or zero-depth footprint would make the fill ratio and the packing step
            // degenerate, so it is refused here.
            if (width <= 1e-9 || depth <= 1e-9)
                return PopulateResult.Fail("Object footprint is too small to pack.");

            // A scale of zero or less falls back to 1.
            double scale = opts.Scale > 1e-9 ? opts.Scale : 1.0;

            // How closely the member's footprint fills its box, taken from its own silhouette.
            double roundness = Roundness(FootprintArea(geo), width * depth);

            // The arrangement reasons in the footprint the written instances will have.
            double fpW = scale * width;
            double fpD = scale * depth;

            // Anchor at the bottom centre of the geometry's bounding box.
            Point3d anchor = new Point3d(0.5 * (box.Min.X + box.Max.X), 0.5 * (box.Min.Y + box.Max.Y), box.Min.Z);

            // Worked clearance for a 3 × 4 footprint: roundness 0 gives 0.5 × 5 = 2.5 (the
            // half-diagonal), and roundness 1 gives 0.5 × 4 = 2 (the half of the longer side).
            var input = new ArrangementInput
            {
                Region = flatRegion,
                RegionOnSurface = region,
                Plane = plane,
                Base = opts.Base,
                WholeBase = useBase,
                RegionFaces = opts.RegionFaces,
                BoundaryCurves = derivedRegion ? FaceRegionEdges(opts.Base, opts.RegionFaces)
                               : useBase ? opts.Base.RimCurves() : null,
                FootprintWidth = fpW,
                FootprintDepth = fpD,
                Roundness = roundness,
                SpacingX = opts.SpacingX,
                SpacingY = opts.SpacingY,
                Offset = opts.Offset,
                Depth = opts.Depth * scale,
                RegionSeed = opts.RegionSeed,
                RowDirection = opts.RowDirection,
                GuideCurve = opts.GuideCurve,
                UseSurfaceUv = opts.Base != null && opts.UseSurfaceUv,
                GuideUvMesh = opts.UseSurfaceUv ? opts.Base?.UvMesh(doc) : null,
                Rotation = opts.Rotation,
                RotationAngle = opts.RotationAngle,
                Seed = opts.Seed,
                Tolerance = tol,
                KeepInside = opts.KeepInside,
                Order = opts.Order,
                FillGaps = opts.FillGaps,
                // Between the footprint's half-width for a round member and its half-diagonal
                // for a boxy one, in proportion to its roundness.
                ClearanceRadius = 0.5 * (roundness * Math.Max(fpW, fpD)
                                        + (1.0 - roundness) * Math.Sqrt(fpW * fpW + fpD * fpD))
            };

            // Bounded-work guard: ask the arrangement first, cheaply, before any member is built.
            int estimate = arrangement.EstimateCount(input);
            // The estimate is asked for before Generate, so an oversized request is refused
            // without building any placement.
            if (estimate > MaxMembers)
            {
                return PopulateResult.Fail(
                    $"That would place up to {estimate:N0} members, over the {MaxMembers:N0} limit. " +
                    "Raise Scale or Spacing, or use a smaller region.");
            }

            var progress = opts.Progress;
            progress?.Invoke("Arranging", 0.1);

            IReadOnlyList<Placement> placements = arrangement.Generate(input);
            if (placements.Count == 0)
            {
                // The error text is the LastError of whichever known arrangement kind this is,
                // when it has one. Any other kind, or one with no error, gets the generic message.
                string why = (arrangement as SurfaceArrangement)?.LastError
                    ?? (arrangement as RowArrangement)?.LastError
                    ?? (arrangement as PackArrangement)?.LastError
                    ?? (arrangement as UvArrangement)?.LastError
                    ?? "Nothing placed — the objects may be larger than the region. Try a smaller object or a bigger region.";
                return PopulateResult.Fail(why);
            }

            progress?.Invoke("Sizing", 0.55);

            // Proximity first, attractor second.
            if (opts.SizeToFit)
                placements = SizedToFit(placements, AutoReachShare * (input.FootprintWidth + input.FootprintDepth),
                                                    Math.Min(opts.SpacingX, opts.SpacingY));

            // This runs after size-to-fit and multiplies the sizes it produced, so the two effects
            // compound.
            placements = Attracted(placements, opts, region, input.Plane);

            // Deform makes each member bend with the base surface beneath it.
            double wrapTol = opts.WrapTolerance > 0 ? opts.WrapTolerance : tol;
            Wrap wrap = null;

            if (opts.Deform)
            {
                if (opts.Base != null)
                    wrap = new SurfaceWrap(
                        new SurfaceMorph(opts.Base.Exact, opts.Base.Mesh, Math.Max(input.ClearanceRadius, fpW + fpD), wrapTol, false),
                        input.Depth);
                else
                {
                    return PopulateResult.Fail(
                        "Deform needs something to wrap onto. This crowd fills a flat region with no base object, " +
                        "so there is no surface for its members to follow — pick a base object, or use a UV fit.");
                }
            }

            bool wrapping = wrap != null;

            int layerIndex = LayerFor(doc, opts);
            int defId = EnsureInstanceDefinition(doc, item, geo, anchor, layerIndex);
            if (defId < 0)
                return PopulateResult.Fail("Could not create a block definition for the object.");

            // The caller's crowd id is kept for a re-populate. A fresh one is minted otherwise, so
            // each new crowd has its own tag.
            var crowdId = opts.CrowdId != Guid.Empty ? opts.CrowdId : Guid.NewGuid();
            List<Deformer.Body> bodies = null;
            IReadOnlyList<Placement> toPlace = placements;
            int unwrapped = 0;
            if (wrapping)
            {
                // The builder hands back the placements it left unbent; those are placed as
                // plain instances below.
                var leftFlat = new List<Placement>();
                bodies = Deformer.Build(geo, anchor, wrap, placements, scale, wrapTol,
                    opts.Progress == null ? null : new Action<string, double>((stage, share) =>
                    {
                        // The builder reports its share from 0 to 1. This maps it onto the
                        // 0.6–0.95 stretch of the overall bar: half done shows as 0.775.
                        opts.Progress(stage, 0.6 + (0.35 * share));
                    }), opts.Cancelled, leftFlat);
                if (bodies == null)
                    return new PopulateResult(0, "Stopped — the crowd is unchanged.", null, Guid.Empty, true);

                unwrapped = leftFlat.Count;
                // From here on only the members the builder could not bend go through the
                // plain-instance loop. The bent ones are committed as bodies instead.
                toPlace = leftFlat;
                if (bodies.Count == 0)
                    return PopulateResult.Fail(
                        "No member of this crowd could be wrapped. Through a UV fit that means every member reaches " +
                        "past the edge of the island it stands in, so a smaller Scale or an unwrap with fewer seams " +
                        "would give them room; onto a base object it means no member has any base beneath it.");
            }

            progress?.Invoke("Placing", wrapping ? 0.95 : 0.6);

            // --- Commit ---
            var undoRecord = doc.BeginUndoRecord("Crowd Control: populate with " + item.Name);
            var added = new List<Guid>(placements.Count);
            try
            {
                // The members this crowd placed before, and any the caller names, are removed
                // before the new ones land.
                var replacing = new HashSet<Guid>();
                if (opts.Replace != null)
                    foreach (var id in opts.Replace)
                        if (id != Guid.Empty) replacing.Add(id);
                // Re-populating an existing crowd id removes its old members first, so the new set
                // replaces them rather than stacking on top.
                if (opts.CrowdId != Guid.Empty)
                    foreach (var id in CrowdStore.FindMembers(doc, opts.CrowdId))
                        replacing.Add(id);
                // Ids that are already gone from the document, for example deleted by the user,
                // are skipped.
                foreach (var id in replacing)
                    if (doc.Objects.FindId(id) != null)
                        doc.Objects.Delete(id, true);

                // Every member of this populate goes into one group.
                int grp = doc.Groups.Add();

                if (wrapping)
                {
                    added.AddRange(Deformer.Commit(doc, bodies, layerIndex, grp, crowdId));
                }

                foreach (var p in toPlace)
                {
                    var f = p.Frame;
                    // Unit frame -> placement frame, with the member's size applied first.
                    var xform = Transform.PlaneToPlane(Plane.WorldXY, f);
                    double sx = scale * p.SizeX, sy = scale * p.SizeY, sz = scale * p.SizeZ;
                    // Exactly 1 on all three axes within 1e-12 leaves the plain frame transform,
                    // with no identity scale multiplied in.
                    if (Math.Abs(sx - 1.0) > 1e-12 || Math.Abs(sy - 1.0) > 1e-12 || Math.Abs(sz - 1.0) > 1e-12)
                        xform = xform * Transform.Scale(Plane.WorldXY, sx, sy, sz);

                    var attr = new ObjectAttributes { LayerIndex = layerIndex };
                    attr.AddToGroup(grp);
                    // An object that carries this is a member of the crowd.
                    attr.SetUserString(CrowdStore.CrowdKey, crowdId.ToString());
                    // Each member's attributes are set to model space before the add. The pass
                    // after the loop moves back any object that still landed elsewhere.
                    InModelSpace(attr);
                    Guid id = doc.Objects.AddInstanceObject(defId, xform, attr);
                    if (id != Guid.Empty)
                        added.Add(id);
                }
                // This runs after every add, and inside the undo record, so the attribute changes
                // undo along with the members.
                KeepInModelSpace(doc, added);
            }
            finally
            {
                // Ending in finally closes the record even if a delete or add throws, so the
                // partial work still undoes as one step.
                doc.EndUndoRecord(undoRecord);
            }
            doc.Views.Redraw();

            // This is checked only after the record is closed. A run that added nothing still ends
            // its record before reporting the failure.
            if (added.Count <= 0)
                return PopulateResult.Fail(wrapping ? "Nothing could be wrapped onto the surface."
                                                    : "No instances were added.");

            return new PopulateResult(added.Count, null, added, crowdId, false, unwrapped,
                (arrangement as UvArrangement)?.LastDistortion ?? 0.0,
                (arrangement as UvArrangement)?.LastBanded ?? false);
        }

        /// <summary>
        /// Resizes each placement by how near its nearest neighbour sits: a crowded member
        /// shrinks toward <see cref="SmallestSize"/>, a roomy one grows toward
        /// <see cref="LargestSize"/>, and one with no neighbour in reach is left as it was.
        /// </summary>
        private static IReadOnlyList<Placement> SizedToFit(IReadOnlyList<Placement> placements, double reach, double spacing)
        {
            // With fewer than two placements no member can have a neighbour. A reach of zero or
            // less would make fitDistance zero and the division meaningless.
            if (placements.Count < 2 || reach <= 1e-12)
                return placements;

            // This is twice the reach. For a 2 × 2 footprint, reach is 0.25 × (2
            // + 2) = 1, so this value is 2 and the search radius below is 2.5 × 2 = 5.
            double fitDistance = 2.0 * reach;
            var tree = new RTree();
            for (int i = 0; i < placements.Count; i++)
                tree.Insert(placements[i].Frame.Origin, i);

            var resized = new List<Placement>(placements.Count);
            for (int i = 0; i < placements.Count; i++)
            {
                Point3d here = placements[i].Frame.Origin;

                // Any other arranged centre within this of this one.
                double near = SizeReach * fitDistance;
                double nearest = double.MaxValue;
                // The search callback compares tree ids against this index so that the member's
                // own entry is skipped.
                int mine = i;
                tree.Search(new Sphere(here, near).BoundingBox, (sender, args) =>
                {
                    if (args.Id == mine)
                        return;
                    double d = here.DistanceTo(placements[args.Id].Frame.Origin);
                    // A neighbour at the very same centre is ignored. Otherwise a zero distance
                    // would force the smallest size on both members.
                    if (d > 1e-12 && d < nearest)
                        nearest = d;
                });

                // None in reach leaves the member its arranged size.
                double factor = nearest == double.MaxValue
                    ? 1.0
                    : Math.Max(SmallestSize, Math.Min(LargestSize, (nearest - spacing) / fitDistance));
                // The factor is (nearest − spacing) / fitDistance, clamped to the range 0.5–1.5.
                // With fitDistance 2 and spacing 1, a neighbour at 3 gives 1.0 (unchanged), one at
                // 1.5 gives 0.25 and is clamped up to 0.5, and one at 5 gives 2 and is clamped
                // down to 1.5.
                resized.Add(placements[i].Scaled(factor));
            }
            return resized;
        }

        /// <summary>
        /// Eases every member's size by how near the attractors sit. Reach defaults to
        /// <see cref="AutoReachShare"/> of the region's diagonal when none is given.
        /// </summary>
        private static IReadOnlyList<Placement> Attracted(IReadOnlyList<Placement> placements, PopulateOptions opts,
                                                          Curve region, Plane plane)
        {
            if (placements.Count == 0 || opts.Attractors == null || opts.Attractors.Count == 0)
                return placements;

            {
                double reach = opts.AttractorReach;
                // A reach of zero or less means automatic. The region's box is used, or the box
                // around the placements when there is no valid region. For a 40-unit diagonal the
                // reach is 0.25 × 40 = 10.
                if (reach <= 0)
                {
                    BoundingBox b = region != null ? region.GetBoundingBox(true) : BoundingBox.Empty;
                    if (!b.IsValid)
                    {
                        b = BoundingBox.Empty;
                        foreach (var q in placements)
                            b.Union(q.Frame.Origin);
                    }
                    reach = (b.IsValid ? b.Diagonal.Length : 0.0) * AutoReachShare;
                }

                // Nothing moves when no axis would bite.
                if (!Attractors.Bites(opts.AttractorScaleX) && !Attractors.Bites(opts.AttractorScaleY)
                    && !Attractors.Bites(opts.AttractorScaleZ))
                    return placements;

                var set = Attractors.From(opts.Attractors, reach);
                if (set == null)
                    return placements;

                // A member no attractor reaches is left alone.
                var changed = new List<Placement>(placements.Count);
                foreach (var p in placements)
                {
                    double ease = set.Ease(p.Frame.Origin);
                    // An ease of zero or less means no attractor reaches this member, so it keeps
                    // its size exactly.
                    if (ease <= 0)
                    {
                        changed.Add(p);
                        continue;
                    }
                    double fx = Attractors.Factor(opts.AttractorScaleX, ease);
                    double fy = Attractors.Factor(opts.AttractorScaleY, ease);
                    double fz = Attractors.Factor(opts.AttractorScaleZ, ease);
                    changed.Add(p.Resized(p.SizeX * fx, p.SizeY * fy, p.SizeZ * fz));
                }
                return changed;
            }
        }

        /// <summary>
        /// How round a footprint is: 0 when it fills its box, 1 when it fills it no better
        /// than a circle fills its square.
        /// </summary>
        private static double Roundness(double area, double boxArea)
        {
            // No measurable area reads as fully boxy, which gives the larger, half-diagonal
            // clearance.
            if (area <= 1e-12 || boxArea <= 1e-12)
                return 0.0;

            double fill = area / boxArea;
            // 1 - π/4: the share of a square a circle leaves empty.
            double round = (1.0 - fill) / 0.21460183660255172;
            if (round < 0.0)
                return 0.0;
            if (round > 1.0)
                return 1.0;
            return round;
        }

        /// <summary>The naked edges of the chosen faces of the base, as curves.</summary>
        private static IReadOnlyList<Curve> FaceRegionEdges(BaseSurface surface, IReadOnlyCollection<int> faces)
        {
            var edges = new List<Curve>();
            if (surface?.Mesh == null || faces == null || faces.Count == 0)
                return edges;

            try
            {
                Mesh source = surface.Mesh;
                FaceMap map = surface.MapFor(source);
                if (map == null)
                    return edges;

                List<int> meshFaces = map.MeshFacesOf(faces);
                if (meshFaces.Count == 0)
                    return edges;

                var patch = new Mesh();
                // All source vertices are copied so the face indices stay valid. Compact then
                // drops the unused ones, and welding identical vertices keeps shared edges between
                // chosen faces from counting as naked.
                patch.Vertices.AddVertices(source.Vertices);
                foreach (int index in meshFaces)
                    patch.Faces.AddFace(source.Faces[index]);
                patch.Compact();
                patch.Vertices.CombineIdentical(true, true);

                Polyline[] naked = patch.GetNakedEdges();
                if (naked == null)
                    return edges;

                foreach (var polyline in naked)
                {
                    PolylineCurve curve = polyline?.ToPolylineCurve();
                    // Degenerate loops at or below this length are dropped.
                    if (curve != null && curve.GetLength() > 2.3283064365386963e-10)
                        edges.Add(curve);
                }
            }
            catch
            {
                // Any failure gives an empty list, never a partial set of edges.
                edges.Clear();
            }
            return edges;
        }

        /// <summary>
        /// The area the member covers seen from above: closed planar curves by their own area,
        /// everything else by its mesh projected onto the XY plane.
        /// </summary>
        private static double FootprintArea(List<(GeometryBase geo, ObjectAttributes attr)> geo)
        {
            double total = 0.0;
            foreach (var (g, _) in geo)
            {
                if (g is Curve curve && curve.IsClosed && curve.IsPlanar())
                {
                    try
                    {
                        var props = AreaMassProperties.Compute(curve);
                        if (props != null)
                            total += Math.Abs(props.Area);
                    }
                    catch
                    {
                    }
                    continue;
                }

                Mesh mesh = MeshFor(g);
                if (mesh == null)
                    continue;

                double projected = 0.0;
                var vertices = mesh.Vertices;
                for (int i = 0; i < mesh.Faces.Count; i++)
                {
                    MeshFace face = mesh.Faces[i];
                    projected += ProjectedTriangleArea(vertices[face.A], vertices[face.B], vertices[face.C]);
                    if (face.IsQuad)
                        projected += ProjectedTriangleArea(vertices[face.A], vertices[face.C], vertices[face.D]);
                }
                // A closed body projects both its top and its underside; an open sheet only once.
                bool closed = g is Brep brep ? brep.IsSolid : g is Extrusion extrusion ? extrusion.IsSolid : mesh.IsClosed;
                total += closed ? projected * 0.5 : projected;
            }
            return total;
        }

        private static double ProjectedTriangleArea(Point3f a, Point3f b, Point3f c)
        {
            double cross = (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
            return Math.Abs(cross) * 0.5;
        }

        private static Mesh MeshFor(GeometryBase g)
        {
            try
            {
                if (g is Mesh mesh)
                    return mesh;
                if (g is SubD subd)
                    return Mesh.CreateFromSubD(subd, 0);
                if (g is Brep brep)
                    return JoinMeshes(Mesh.CreateFromBrep(brep, MeshingParameters.FastRenderMesh));
                if (g is Extrusion extrusion)
                {
                    // An Extrusion is also a Surface. The cast picks the Surface ToBrep for the
                    // fallback mesh.
                    Surface asSurface = extrusion;
                    // The cached render mesh can be null when it has not been built yet, so a
                    // fresh one is meshed from the brep in that case.
                    return extrusion.GetMesh(MeshType.Render)
                        ?? JoinMeshes(Mesh.CreateFromBrep(asSurface.ToBrep(), MeshingParameters.FastRenderMesh));
                }
                if (g is Surface surface)
                    return JoinMeshes(Mesh.CreateFromBrep(Brep.CreateFromSurface(surface), MeshingParameters.FastRenderMesh));
                return null;
            }
            catch
            {
                return null;
            }
        }

        private static Mesh JoinMeshes(Mesh[] parts)
        {
            if (parts == null || parts.Length == 0)
                return null;

            var joined = new Mesh();
            foreach (var part in parts)
                if (part != null)
                    joined.Append(part);

            // Parts with no faces yield null, which FootprintArea skips.
            return joined.Faces.Count > 0 ? joined : null;
        }

        private static bool TryFitPlane(Curve region, out Plane plane)
        {
            plane = Plane.Unset;

            // Fewer than three samples cannot define a plane.
            var sample = BaseSurface.SamplePoints(region, 64);
            if (sample.Count < 3)
                return false;
            if (Plane.FitPlaneToPoints(sample, out plane) != PlaneFitResult.Success || !plane.IsValid)
                return false;

            // Keep the fitted orientation, centred on the projection of the region's centre.
            BoundingBox box = region.GetBoundingBox(accurate: true);
            if (box.IsValid)
                plane.Origin = plane.ClosestPoint(box.Center);
            return true;
        }

        /// <summary>
        /// Returns a copy of <paramref name="p"/> with an X axis taken from world X (or world Y
        /// when Z is nearly along X) made perpendicular to Z, unitized. Ensures the frame is
        /// orthonormal even after fitted-plane noise — no skewed instances downstream.
        /// </summary>
        private static Plane StableFrame(Plane p)
        {
            var z = p.ZAxis;
            z.Unitize();

            // Pick a reference axis that is not colinear with Z.
            Vector3d refV = Math.Abs(z * Vector3d.XAxis) > 0.9 ? Vector3d.YAxis : Vector3d.XAxis;
            // Project refV perpendicular to z.
            var x = refV - (refV * z) * z;
            // A zero-length projection cannot be unitized, and the input plane is returned
            // unchanged.
            if (!x.Unitize())
                return p;
            // Z × X gives a right-handed Y with the original normal kept.
            var y = Vector3d.CrossProduct(z, x);
            return new Plane(p.Origin, x, y);
        }

        /// <summary>
        /// Where new crowd objects go: on the base object's layer when it still sits on one, else
        /// on the region curve's layer, and on the crowd's own layer only when neither does.
        /// </summary>
        private static int LayerFor(RhinoDoc doc, PopulateOptions opts)
        {
            int fromBase = LayerOf(doc, opts?.Base?.ObjectId ?? Guid.Empty);
            if (fromBase >= 0)
                return fromBase;

            int fromRegion = LayerOf(doc, opts?.RegionId ?? Guid.Empty);
            if (fromRegion >= 0)
                return fromRegion;

            return EnsureLayer(doc);
        }

        private static int LayerOf(RhinoDoc doc, Guid id)
        {
            if (id == Guid.Empty)
                return -1;
            var obj = doc.Objects.FindId(id);
            if (obj == null)
                return -1;
            int index = obj.Attributes.LayerIndex;
            var layer = index >= 0 && index < doc.Layers.Count ? doc.Layers[index] : null;
            // A deleted layer or an out-of-range index counts as having no layer.
            return layer != null && !layer.IsDeleted ? index : -1;
        }

        private static int EnsureLayer(RhinoDoc doc)
        {
            int existing = doc.Layers.FindByFullPath(LayerName, -1);
            if (existing >= 0)
                return existing;

            var layer = new Layer
            {
                Name = LayerName,
                Color = System.Drawing.Color.FromArgb(0x0B, 0x72, 0x85)
            };
            int index = doc.Layers.Add(layer);
            // Fall back to the document's current layer if the add is refused outright, rather
            // than handing back an index no object can name.
            return index < 0 ? doc.Layers.CurrentLayerIndex : index;
        }

        /// <summary>
        /// Copies the member geometry (anchored at the model origin) into an instance
        /// definition once per library item. Reused on subsequent populates.
        /// </summary>
        private static int EnsureInstanceDefinition(RhinoDoc doc, LibraryItem item,
                                                     List<(GeometryBase geo, ObjectAttributes attr)> geo,
                                                     Point3d anchor, int layerIndex)
        {
            // There is one definition per library key. Every later populate of the same item
            // reuses it rather than adding another.
            string defName = DefPrefix + item.Key;
            var existing = doc.InstanceDefinitions.Find(defName);
            if (existing != null)
            {
                // An existing definition whose geometry sits on a hidden or missing layer is
                // moved onto this crowd's layer.
                Rehome(doc, existing, layerIndex);
                return existing.Index;
            }

            // The anchor lands on the origin, so each instance's transform puts the member's
            // bottom centre at its placement frame origin.
            AnchoredCopy(geo, anchor, out var geometry, out var attributes);
            foreach (var attr in attributes)
                Settle(attr, layerIndex);

            return doc.InstanceDefinitions.Add(
                defName,
                $"Crowd Control library object '{item.Name}'.",
                Point3d.Origin,
                geometry,
                attributes);
        }

        /// <summary>Puts a definition's geometry on <paramref name="layerIndex"/> and makes it visible.</summary>
        private static void Settle(ObjectAttributes attributes, int layerIndex)
        {
            if (attributes == null)
                return;
            attributes.LayerIndex = layerIndex;
            attributes.Visible = true;
        }

        /// <summary>
        /// The first visible layer a definition's geometry sits on, or the document's current
        /// layer when none does.
        /// </summary>
        private static int Home(RhinoDoc doc, InstanceDefinition definition)
        {
            foreach (var member in definition.GetObjects() ?? Array.Empty<RhinoObject>())
            {
                int index = member.Attributes.LayerIndex;
                var layer = index >= 0 && index < doc.Layers.Count ? doc.Layers[index] : null;
                if (layer != null && !layer.IsDeleted && layer.IsVisible)
                    return index;
            }
            return doc.Layers.CurrentLayerIndex;
        }

        /// <summary>
        /// Rewrites a definition's geometry onto <paramref name="layerIndex"/> when any of it is
        /// hidden or on a hidden, deleted or missing layer.
        /// </summary>
        private static void Rehome(RhinoDoc doc, InstanceDefinition definition, int layerIndex)
        {
            var members = definition.GetObjects();
            if (members == null || members.Length == 0)
                return;

            bool unsettled = false;
            foreach (var member in members)
            {
                int index = member.Attributes.LayerIndex;
                var layer = index >= 0 && index < doc.Layers.Count ? doc.Layers[index] : null;
                // One hidden or misplaced piece is enough to rewrite every piece onto the crowd's
                // layer.
                if (layer == null || layer.IsDeleted || !layer.IsVisible || !member.Visible)
                { unsettled = true; break; }
            }
            if (!unsettled)
                return;

            var geometry = new List<GeometryBase>(members.Length);
            var attributes = new List<ObjectAttributes>(members.Length);
            foreach (var member in members)
            {
                if (member == null || member.Geometry == null)
                    continue;
                geometry.Add(member.Geometry.Duplicate());
                var attr = member.Attributes.Duplicate();
                Settle(attr, layerIndex);
                attributes.Add(attr);
            }
            if (geometry.Count == 0)
                return;

            // A failed rewrite leaves the definition as it was. Populate carries on with the
            // existing index.
            try { doc.InstanceDefinitions.ModifyGeometry(definition.Index, geometry, attributes); }
            catch { }
        }

        /// <summary>
        /// Puts a definition's geometry back the way the library item wrote it — a duplicate of the
        /// item's geometry, anchored at its own footprint the way <see cref="EnsureInstanceDefinition"/>
        /// builds one, and written over the definition this plug-in made for that item.
        /// </summary>
        public static bool RestoreDefinition(RhinoDoc doc, LibraryItem item)
        {
            if (doc == null || item == null)
                return false;
            var definition = doc.InstanceDefinitions.Find(DefPrefix + item.Key);
            if (definition == null)
                return false;

            var geo = item.ReadGeometry(doc.ModelUnitSystem);
            if (geo.Count == 0)
                return false;

            BoundingBox box = BoundingBox.Empty;
            foreach (var g in geo)
            {
                BoundingBox b = g.geo.GetBoundingBox(accurate: true);
                if (b.IsValid)
                    box.Union(b);
            }
            if (!box.IsValid)
                return false;

            var anchor = new Point3d(0.5 * (box.Min.X + box.Max.X), 0.5 * (box.Min.Y + box.Max.Y), box.Min.Z);
            AnchoredCopy(geo, anchor, out var geometry, out var attributes);
            // A restored definition stays on the first visible layer its geometry already uses,
            // not on any crowd's layer.
            int layerIndex = Home(doc, definition);
            foreach (var attr in attributes)
                Settle(attr, layerIndex);

            bool restored;
            try { restored = doc.InstanceDefinitions.ModifyGeometry(definition.Index, geometry, attributes); }
            catch { return false; }
            if (restored)
                doc.Views.Redraw();
            return restored;
        }

        /// <summary>
        /// An anchored copy of library geometry, sharing instance-definition logic: translate so
        /// <paramref name="anchor"/>.X/Y/Z lands at the world origin, keep every attribute in
        /// layer <c>0</c>.
        /// </summary>
        private static void AnchoredCopy(List<(GeometryBase geo, ObjectAttributes attr)> geo,
                                          Point3d anchor,
                                          out List<GeometryBase> geometry,
                                          out List<ObjectAttributes> attributes)
        {
            var shift = Transform.Translation(-anchor.X, -anchor.Y, -anchor.Z);
            geometry = new List<GeometryBase>(geo.Count);
            attributes = new List<ObjectAttributes>(geo.Count);
            foreach (var (g0, attr) in geo)
            {
                var dup = g0.Duplicate();
                dup.Transform(shift);
                geometry.Add(dup);

                // A copy, not the original: these attributes belong to the library item.
                var a = (attr != null ? attr.Duplicate() : null) ?? new ObjectAttributes();
                // Layer 0 here is only a default. Both callers overwrite it through Settle.
                a.LayerIndex = 0;
                attributes.Add(a);
            }
        }

        /// <summary>Puts an object's attributes in ordinary model space and nowhere else.</summary>
        private static void InModelSpace(ObjectAttributes attr)
        {
            if (attr == null)
                return;
            attr.Space = ActiveSpace.ModelSpace;
            attr.ViewportId = Guid.Empty;
        }

        /// <summary>
        /// Moves any of the added objects that did not land in model space back into it.
        /// </summary>
        private static void KeepInModelSpace(RhinoDoc doc, List<Guid> added)
        {
            if (doc == null || added == null)
                return;
            foreach (var id in added)
            {
                var instance = doc.Objects.FindId(id);
                if (instance == null)
                    continue;
                var attr = instance.Attributes;
                // Objects already in model space are left untouched.
                if (attr.Space == ActiveSpace.ModelSpace && attr.ViewportId == Guid.Empty)
                    continue;

                var fixedAttr = attr.Duplicate();
                InModelSpace(fixedAttr);
                doc.Objects.ModifyAttributes(instance, fixedAttr, true);
            }
        }
    }
}
