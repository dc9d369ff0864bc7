using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;

namespace CrowdControl.Arrangement
{
    /// <summary>
    /// Spreads the selected objects over a base by the UV layout of a guide mesh, as a square or
    /// hex grid laid out in UV space and carried onto the surface.
    /// </summary>
    public sealed class UvArrangement : IArrangement
    {
        private const double ProbeFraction = 0.25;
        private const double MinStepFactor = 0.1;
        private const int MaxMembers = 2000000;
        private const double SettleShift = 0.25;
        private const double OffSurfaceShare = 0.25;
        private const double CoincidenceShare = 0.5;
        private const double GapShare = 0.9;
        private const double GapSampleShare = 1.0 / 3.0;
        private const double InsideShare = 0.25;

        private readonly PackMode _mode;

        public UvArrangement(PackMode mode)
        {
            _mode = mode;
        }

        public string Key
        {
            get { return "UV:" + _mode; }
        }

        public string Name
        {
            get { return _mode + ", UV"; }
        }

        public string LastError { get; private set; }

        public double LastDistortion { get; private set; }

        public bool LastBanded { get; private set; }

        /// <summary>
        /// A UV layout is used as drawn, unrotated.
        /// </summary>
        private static double Rotation(ArrangementInput input)
        {
            return 0;
        }

        /// <summary>
        /// Track to track and row to row, in UV units of the flat layout. Hex keeps the same column
        /// pitch and steps its rows by the honeycomb height, as far as the roundness allows.
        /// </summary>
        private bool TrySteps(ArrangementInput input, out double dx, out double dy, out double rowOffset)
        {
            dx = dy = rowOffset = 0;

            double footprintWidth = input.FootprintWidth;
            double footprintDepth = input.FootprintDepth;
            if (footprintWidth <= 1e-9 || footprintDepth <= 1e-9)
            {
                return false;
            }

            double rowFactor = 1;
            if (_mode == PackMode.Hex)
            {
                double roundness = Math.Max(0, Math.Min(1, input.Roundness));
                // Roundness blends the row pitch between a square grid (0 gives factor 1) and a
                // full honeycomb (1 gives about 0.866). At 0.5 the factor is about 0.933, so a
                // depth of 10 steps rows by 9.33 before spacing is added.
                rowFactor = 1 - roundness * (1 - HexRowFactor);
            }

            // A negative spacing can shrink the step to no less than a tenth of the footprint.
            // With width 10 and SpacingX -12, the sum of -2 is lifted to 1.
            dx = Math.Max(footprintWidth * MinStepFactor, footprintWidth + input.SpacingX);
            double rowHeight = footprintDepth * rowFactor;
            dy = Math.Max(rowHeight * MinStepFactor, rowHeight + input.SpacingY);
            // Every mode other than Grid shifts alternate rows by half a column pitch.
            rowOffset = _mode == PackMode.Grid ? 0 : dx * 0.5;
            return dx > 1e-9 && dy > 1e-9;
        }

        public int EstimateCount(ArrangementInput input)
        {
            double stepX, stepY, rowOffset;
            if (!TrySteps(input, out stepX, out stepY, out rowOffset))
            {
                return 0;
            }

            Mesh guide = input?.GuideUvMesh;
            IReadOnlyList<Mesh> drives = UvSheets.Split(guide);

            if (drives.Count == 0)
            {
                return 0;
            }

            double rotation = Rotation(input);
            string error;
            MeshRegion region = Region(input, stepX, out error);
            double driven = 0;
            if (region != null)
            {
                // A chosen region's own area is what gets filled.
                driven = region.Area;
            }
            else
            {
                foreach (Mesh drive in drives)
                {
                    UvDrape drape = UvDrape.For(drive, rotation, out error, guide);
                    if (drape != null)
                    {
                        driven += drape.SurfaceArea;
                    }
                }
            }

            if (driven <= 0)
            {
                return 0;
            }

            double raw = driven / (stepX * stepY);
            // Ceiling rounds a partial cell up, and the clamp keeps the int cast from overflowing.
            // For example, an area of 120 with steps of 2 and 3 gives 20.
            return raw >= int.MaxValue ? int.MaxValue : (int)Math.Ceiling(raw);
        }

        public IReadOnlyList<Placement> Generate(ArrangementInput input)
        {
            LastError = null;
            LastDistortion = 0;
            LastBanded = false;
            var placements = new List<Placement>();
            double stepX, stepY, rowOffset;
            if (!TrySteps(input, out stepX, out stepY, out rowOffset))
            {
                LastError = "Object footprint is too small to lay out.";
                return placements;
            }

            // The probe is a quarter of the smaller step, so steps of 4 and 6 give a probe of 1.
            double probe = Math.Min(stepX, stepY) * ProbeFraction;
            if (probe <= 1e-12)
            {
                LastError = "Object footprint is too small to lay out.";
                return placements;
            }

            Mesh guide = input?.GuideUvMesh;
            IReadOnlyList<Mesh> drives = UvSheets.Split(guide);

            if (drives.Count == 0)
            {
                // Ask the drape why the guide cannot be used, so the error names the reason.
                UvDrape.For(guide, Rotation(input), out string refused, null);
                LastError = refused ?? "No UV layout to arrange in.";
                return placements;
            }

            double rotation = Rotation(input);

            System.Random orderRng = null;
            if (input.Rotation == RotationMode.Random)
            {
                orderRng = new System.Random(input.Seed);
            }

            double fixedAngle = input.Rotation == RotationMode.Fixed
                ? RhinoMath.ToRadians(input.RotationAngle)
                : 0.0;

            // How far a copy may be jittered off its grid spot: 0 keeps the grid, 1 shuffles it
            // across a whole step. A separate random stream keeps the jitter apart from rotation.
            double mix = Math.Max(0, Math.Min(1, 1 - input.Order));
            // A seed distinct from the rotation stream's seed means that turning jitter on or off
            // leaves the random angles unchanged. The same Seed always reproduces the same jitter.
            System.Random mixRng = mix > 1e-9
                ? new System.Random(input.Seed * 397 + 11)
                : null;

            // Copies stop this far from every rim when they are to be kept inside.
            double clearance = input.KeepInside ? input.ClearanceRadius : 0;

            MeshRegion region = Region(input, stepX, out string regionError);
            // If a region was asked for but cannot be built, the call fails here rather than
            // quietly filling the whole base.
            if (region == null && !input.WholeBase)
            {
                bool chosen = input.RegionFaces?.Count > 0 || input.RegionOnSurface != null || input.Region != null;
                if (chosen)
                {
                    LastError = regionError ?? "Could not work out which side of the region curve to fill.";
                    return placements;
                }
            }

            // A revolved base is packed in bands around its axis.
            RevolveFit.TryFind(input.Base?.Exact, input.Tolerance, out RevolveFit.Revolved revolved);
            // The revolve test is done once for all drives. Every drive is then banded, or none
            // is.
            LastBanded = revolved.IsValid;
            string failure = null;
            double distortionTotal = 0;
            double distortionWeight = 0;
            foreach (Mesh drive in drives)
            {
                UvDrape drape = UvDrape.For(drive, rotation, out string refused, guide);
                if (drape == null)
                {
                    // Only the first drive's refusal is kept for the final message.
                    failure = failure ?? refused;
                    continue;
                }

                // This weights residuals by surface area. Residual 0.1 over area 2 and 0.4 over
                // area 6 give (0.2 + 2.4) / 8 = 0.325.
                distortionTotal += drape.Residual * drape.SurfaceArea;
                distortionWeight += drape.SurfaceArea;
                Lay(drape, input, region, revolved, stepX, stepY, rowOffset, probe, clearance, mix, mixRng, orderRng, fixedAngle, placements);
            }

            // The drapes' residual distortion, weighted by the area each covers (0 = none measured).
            LastDistortion = distortionWeight > 0 ? distortionTotal / distortionWeight : 0;

            // Several sheets may place copies on the same spot where they meet; keep each once.
            if (drives.Count > 1)
            {
                // The tolerance here is half a column step, measured between world origins.
                Thin(placements, stepX * 0.5);
            }

            if (placements.Count == 0)
            {
                // An error set while laying out a drive takes precedence over a drape refusal.
                LastError = LastError ?? failure ?? "Nothing placed — the objects may be larger than the UV layout.";
            }
            return placements;
        }

        /// <summary>
        /// Keeps one copy of each spot that several drives produced, judged by world distance and
        /// preferring the first placed among copies that coincide.
        /// </summary>
        private static void Thin(List<Placement> placements, double tolerance)
        {
            if (tolerance <= 1e-12 || placements.Count < 2)
            {
                return;
            }

            var kept = new List<Placement>(placements.Count);
            var keptWorld = new List<Point3d>(placements.Count);
            var tree = new RTree();
            foreach (Placement placement in placements)
            {
                Point3d world = placement.Frame.Origin;
                // The box only narrows the search; the exact distance test below decides.
                var box = new Sphere(world, tolerance).BoundingBox;

                bool taken = false;
                tree.Search(box, (sender, args) =>
                {
                    if (!taken && keptWorld[args.Id].DistanceTo(world) < tolerance)
                    {
                        taken = true;
                    }
                });

                if (!taken)
                {
                    // The tree id is the index the point is about to take in keptWorld.
                    tree.Insert(world, keptWorld.Count);
                    keptWorld.Add(world);
                    kept.Add(placement);
                }
            }

            placements.Clear();
            placements.AddRange(kept);
        }

        void Lay(
            UvDrape drape, ArrangementInput input, MeshRegion patch, RevolveFit.Revolved revolved,
            double dx, double dy, double rowOffset, double probe, double clearance, double mix, System.Random mixRng,
            System.Random rng, double fixedAngle, List<Placement> into)
        {
            BoundingBox bounds = drape.Flat.GetBoundingBox(accurate: true);
            if (!bounds.IsValid)
            {
                return;
            }

            double minU = bounds.Min.X, maxU = bounds.Max.X;
            double minV = bounds.Min.Y, maxV = bounds.Max.Y;

            List<Point3d> spots = new List<Point3d>();
            if (revolved.IsValid)
            {
                double minChord = Math.Min(dx, input.FootprintWidth);
                double beyond = dx * OffSurfaceShare + revolved.Slack;
                // The band phase is given as a fraction of the column step. Hex with no extra
                // Offset gives (dx/2)/dx = 0.5.
                foreach (Point3d ringPoint in RevolveFit.Bands(revolved, dx, dy, (rowOffset + input.Offset) / dx, minChord))
                {
                    // A band centre that does not map back onto the surface near itself is skipped.
                    if (!drape.TryInLayout(ringPoint, out Point3d inLayout)
                        || !drape.TryOnSurface(inLayout, out Point3d onSurface)
                        || onSurface.DistanceTo(ringPoint) > beyond)
                    {
                        continue;
                    }

                    spots.Add(inLayout);
                }

                if (spots.Count == 0)
                {
                    // This message stays in LastError even if another drive later places copies.
                    LastError = "That spacing would place nothing on the object.";
                    return;
                }
            }
            else
            {
                // The layout's own grid: minU..maxU, minV..maxV in steps of dx and dy, with every
                // other row shifted by rowOffset.
                int rowCount = (int)Math.Ceiling((maxV - minV) / dy) + 3;
                int columnCount = (int)Math.Ceiling((maxU - minU) / dx) + 3;
                // The product is taken as long so it cannot overflow int before the cap is
                // compared.
                if ((long)rowCount * columnCount > MaxMembers)
                {
                    LastError = "That spacing would place far too many members.";
                    return;
                }

                for (int i = -1; i < rowCount; i++)
                {
                    double v = minV + i * dy;
                    // In two's complement -1 & 1 is 1, so row -1 is treated as odd and shifted,
                    // keeping the alternation across row 0.
                    double shift = (i & 1) == 0 ? 0 : rowOffset + input.Offset;
                    for (int j = -1; j < columnCount; j++)
                    {
                        spots.Add(new Point3d(minU + shift + j * dx, v, 0));
                    }
                }
            }

            // The grid spans the layout's bounds, so drop spots that fall in its holes.
            spots.RemoveAll(spot => !drape.IsOnLayout(spot));

            if (patch != null)
            {
                spots.RemoveAll(spot => !Inside(drape, patch, spot, dx));
            }

            // Only the flat grid is settled; band spots keep the positions the bands gave them.
            if (!revolved.IsValid)
            {
                UvSettle.Run(drape, spots, dx, dx * SettleShift, probe);
            }

            // Settling may bring copies onto one spot, so duplicates are taken out afterwards.
            Deduplicate(drape, spots, dx * CoincidenceShare);

            if (input.FillGaps)
            {
                // Gap filling sees the settled and deduplicated spots. The spots it adds go
                // through the same jitter and Allowed check in Place.
                Fill(drape, input, patch, spots, dx, probe, clearance);
            }

            foreach (Point3d spot in spots)
            {
                Place(drape, input, patch, into, spot, dx, probe, clearance, mix, mixRng, rng, fixedAngle);
            }
        }

        /// <summary>
        /// Adds copies where the layout left gaps, measured by the world distance to the nearest
        /// copy. Candidates are sampled on a fixed grid, taken widest gap first, and accepted only
        /// if no copy lies closer than the minimum spacing.
        /// </summary>
        private static void Fill(UvDrape drape, ArrangementInput input, MeshRegion patch, List<Point3d> spots, double step, double probe, double clearance)
        {
            if (step <= 1e-12)
            {
                return;
            }

            var world = new List<Point3d>(spots.Count);
            foreach (Point3d spot in spots)
            {
                if (drape.TryOnSurface(spot, out Point3d at))
                {
                    world.Add(at);
                }
            }

            if (world.Count == 0)
            {
                return;
            }

            var tree = new RTree();
            for (int i = 0; i < world.Count; i++)
            {
                tree.Insert(world[i], i);
            }

            // Two copies may not sit closer than this.
            double apart = step * GapShare;

            // Candidates are sampled at a third of a step in UV. The loops below run to rows and
            // columns inclusive, so they walk (rows + 1) × (columns + 1) samples.
            double sampleStep = step * GapSampleShare;

            BoundingBox bounds = drape.Flat.GetBoundingBox(accurate: true);
            int columns = (int)Math.Ceiling(bounds.Diagonal.X / sampleStep);
            int rows = (int)Math.Ceiling(bounds.Diagonal.Y / sampleStep);
            if ((long)columns * rows > MaxMembers)
            {
                // Too fine to walk: leave the layout as it stands.
                return;
            }

            var empty = new List<(double Gap, Point3d Flat, Point3d World)>();

            for (int row = 0; row <= rows; row++)
            {
                for (int column = 0; column <= columns; column++)
                {
                    var flat = new Point3d(bounds.Min.X + column * sampleStep, bounds.Min.Y + row * sampleStep, 0);
                    if (!Allowed(drape, input, patch, flat, step, probe, clearance) || !drape.TryOnSurface(flat, out Point3d at))
                    {
                        continue;
                    }

                    double nearest = double.MaxValue;
                    // Only copies within a box of three steps are looked at. A sample with none
                    // there keeps double.MaxValue, which sorts it ahead of every measured gap.
                    tree.Search(new Sphere(at, step * 3).BoundingBox, (sender, args) =>
                    {
                        double distance = world[args.Id].DistanceTo(at);
                        if (distance < nearest)
                        {
                            nearest = distance;
                        }
                    });

                    if (nearest >= apart)
                    {
                        empty.Add((nearest, flat, at));
                    }
                }
            }

            if (empty.Count == 0)
            {
                return;
            }

            // Widest gaps first.
            empty.Sort((a, b) => b.Gap.CompareTo(a.Gap));

            // Acceptance is greedy. Each accepted spot is added to the tree at once and can block
            // weaker candidates that come after it.
            foreach (var (_, flat, at) in empty)
            {
                bool clear = true;
                tree.Search(new Sphere(at, apart).BoundingBox, (sender, args) =>
                {
                    if (clear && world[args.Id].DistanceTo(at) < apart)
                    {
                        clear = false;
                    }
                });

                if (clear)
                {
                    tree.Insert(at, world.Count);
                    world.Add(at);
                    spots.Add(flat);
                }
            }
        }

        /// <summary>
        /// Takes out any copy whose spot another copy has already taken, keeping whichever came
        /// first so the grid's pattern survives as far as it can. Spots with no surface point are
        /// dropped.
        /// </summary>
        private static void Deduplicate(UvDrape drape, List<Point3d> spots, double tolerance)
        {
            if (tolerance <= 1e-12 || spots.Count < 2)
            {
                return;
            }

            var kept = new List<Point3d>(spots.Count);
            var keptWorld = new List<Point3d>(spots.Count);
            var tree = new RTree();
            foreach (Point3d spot in spots)
            {
                if (!drape.TryOnSurface(spot, out Point3d world))
                {
                    continue;
                }

                bool taken = false;
                // The first spot to arrive wins, so the grid order decides which of two coincident
                // spots survives.
                tree.Search(new Sphere(world, tolerance).BoundingBox, (sender, args) =>
                {
                    if (!taken && keptWorld[args.Id].DistanceTo(world) < tolerance)
                    {
                        taken = true;
                    }
                });

                if (!taken)
                {
                    tree.Insert(world, keptWorld.Count);
                    keptWorld.Add(world);
                    kept.Add(spot);
                }
            }

            spots.Clear();
            spots.AddRange(kept);
        }

        /// <summary>
        /// √3/2 ≈ 0.866 is the row height of a honeycomb whose column pitch is 1.
        /// </summary>
        private static readonly double HexRowFactor = Math.Sqrt(3) / 2;

        /// <summary>
        /// The region used to decide where a copy may sit, or null when the whole base is packed or
        /// no region was chosen.
        /// </summary>
        private static MeshRegion Region(ArrangementInput input, double step, out string error)
        {
            error = null;
            if (input == null || input.WholeBase)
            {
                return null;
            }

            bool chosen = input.RegionFaces != null && input.RegionFaces.Count > 0;
            chosen = chosen || (input.RegionOnSurface ?? input.Region) != null;
            if (!chosen)
            {
                return null;
            }

            return MeshRegion.For(input, step, "A UV fit needs a base object to read a layout from.", out error);
        }

        /// <summary>
        /// Whether a spot's surface point falls inside the region, measured against the region
        /// mesh's closest point. A spot with no surface point is outside; a region with no mesh
        /// lets every spot in.
        /// </summary>
        private static bool Inside(UvDrape drape, MeshRegion patch, Point3d spot, double step)
        {
            if (!drape.TryOnSurface(spot, out Point3d world))
            {
                return false;
            }

            Mesh mesh = patch.PatchMesh();
            if (mesh == null)
            {
                return true;
            }

            MeshPoint hit = mesh.ClosestMeshPoint(world, 0);

            // A spot counts as inside when its surface point is within a quarter step of the
            // region mesh. With step 4 that is a distance of 1.
            return hit != null && hit.Point.DistanceTo(world) <= step * InsideShare;
        }

        /// <summary>
        /// Whether a spot may hold a copy: on the layout, clear of the drape's rim, inside the
        /// region, and far enough from the base's boundary.
        /// </summary>
        private static bool Allowed(UvDrape drape, ArrangementInput input, MeshRegion patch, Point3d spot, double step, double probe, double clearance)
        {
            if (!drape.IsOnLayout(spot))
            {
                return false;
            }

            if (drape.NearRim(spot, clearance, probe))
            {
                return false;
            }

            if (patch != null && !Inside(drape, patch, spot, step))
            {
                return false;
            }

            Point3d onBase;
            // The base-boundary test runs only when a region is chosen and clearance is positive.
            // A whole-base fill relies on the rim test above.
            if (clearance > 0
                && patch != null
                && drape.TryOnSurface(spot, out onBase)
                && input.IsNearBoundary(onBase, clearance))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Turns one copy onto its drape and appends it, skipping any spot that is not allowed or
        /// that yields no frame.
        /// </summary>
        void Place(
            UvDrape drape, ArrangementInput input, MeshRegion patch,
            List<Placement> result, Point3d spot,
            double step, double probe, double clearance, double mix, System.Random mixRng,
            System.Random rng, double fixedAngle)
        {
            if (mixRng != null)
            {
                // Jitter the spot by up to a step on the surface, scaled back into UV by the local stretch.
                double along = Math.Max(1e-9, drape.Stretch(spot, Vector3d.XAxis, probe));
                double across = Math.Max(1e-9, drape.Stretch(spot, Vector3d.YAxis, probe));
                spot = new Point3d(
                    spot.X + (mixRng.NextDouble() - 0.5) * mix * step / along,
                    spot.Y + (mixRng.NextDouble() - 0.5) * mix * step / across,
                    0);
            }

            // The check runs after jitter, so a jittered copy still has to respect the rim, the
            // region and the clearance.
            if (!Allowed(drape, input, patch, spot, step, probe, clearance))
            {
                return;
            }

            // One angle is drawn per allowed copy, in spot order. Changing which spots pass
            // therefore shifts the angles of every copy after them.
            double angle = rng != null ? rng.NextDouble() * 2 * Math.PI : fixedAngle;
            if (drape.TryFrame(spot, input.Depth, angle, out Plane frame))
            {
                result.Add(new Placement(frame));
            }
        }

    }
}
