using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;

namespace CrowdControl.Arrangement
{
    /// <summary>Points uniformly in 3-D on a mesh region, oriented to their surface.</summary>
    /// <remarks>
    /// Uniform over the surface's own area, so denser in plan on steeper ground. Each site orients
    /// to the local surface normal, topped by rotation, so an object stands upon a slope rather
    /// than leaning against it. Seeded, so it is stable between recomputes and across re-opens.
    /// </remarks>
    public sealed class SurfaceArrangement : IArrangement
    {
        /// <summary>
        /// Cap on total sampling attempts per expected site; with a floor of 1000, Scatter tries at
        /// most max(1000, 12 × target) samples.
        /// </summary>
        private const int AttemptsPerTarget = 12;
        /// <summary>
        /// Scatter stops after this many rejected samples in a row, taken as a sign the region is
        /// full; any successful placement resets the count.
        /// </summary>
        private const int ConsecutiveFailureLimit = 400;
        /// <summary>
        /// Floor on the separation as a fraction of the footprint's mean side; only binds when the
        /// diagonal-plus-spacing term is smaller.
        /// </summary>
        private const double MinSeparationFactor = 0.25;
        private const double TiltAllowance = 0.04;

        public string Name => "Random";
        public string Key => "Surface";

        /// <summary>Least distance two surface sites may lie apart.</summary>
        /// <remarks>
        /// The footprint's bounding-circle diameter plus the mean spacing between objects, never
        /// less than a quarter of the footprint's mean side.
        /// </remarks>
        internal static double Separation(ArrangementInput input)
        {
            // A footprint with either side at or below 1e-9 yields a separation of zero, which
            // callers treat as nothing to place.
            var width = input.FootprintWidth;
            var depth = input.FootprintDepth;
            if (width <= 1e-9 || depth <= 1e-9)
                return 0.0;

            // Example: a 3 × 4 footprint with spacings 1 and 1 gives 5 + 1 = 6, well above the
            // floor of 0.25 × 3.5 = 0.875.
            var diameter
                = Math.Sqrt((width * width) + (depth * depth)) + (0.5 * (input.SpacingX + input.SpacingY));
            return Math.Max(0.5 * (width + depth) * MinSeparationFactor, diameter);
        }

        public int EstimateCount(ArrangementInput input)
        {
            var area = Ground(input, out _, out _);
            if (area <= RhinoMath.ZeroTolerance) return 0;

            var separation = Separation(input);
            if (separation <= 1e-9) return 0;

            // One site per cell of a triangular lattice whose points lie one separation apart.
            var estimate = area / (separation * separation * Math.Sqrt(3.0) / 2.0);
            // Rounds up, so any positive area asks for at least one site; a quotient too large for
            // int saturates rather than overflowing the cast.
            return estimate >= int.MaxValue ? int.MaxValue : (int)Math.Ceiling(estimate);
        }

        /// <summary>Ground area the arrangement fills, and where it came from.</summary>
        private static double Ground(ArrangementInput input, out MeshRegion patch, out string error)
        {
            patch = null;
            error = null;

            // A base object takes precedence over a region curve; the closed-region checks below
            // are then skipped entirely.
            if (input?.Base != null)
            {
                patch = Patch(input, out error);
                return patch?.Area ?? 0.0;
            }

            var curve = input?.Region;
            if (curve is not { IsClosed: true })
            {
                error = "The Random pattern needs a closed region, or a base object to spread over.";
                return 0.0;
            }
            if (!input.Plane.IsValid)
            {
                error = "Could not find the region's plane.";
                return 0.0;
            }

            var area = AreaMassProperties.Compute(curve)?.Area ?? 0.0;
            if (area <= RhinoMath.ZeroTolerance)
            {
                error = "That region encloses no area.";
                return 0.0;
            }
            return area;
        }

        public IReadOnlyList<Placement> Generate(ArrangementInput input)
        {
            var result = new List<Placement>();

            var area = Ground(input, out var patch, out var error);
            if (area <= RhinoMath.ZeroTolerance)
            {
                LastError = error;
                return result;
            }

            var separation = Separation(input);
            if (separation <= 1e-9)
            {
                LastError = "Object footprint is too small to spread.";
                return result;
            }

            // Recomputes the ground area through EstimateCount, so the patch is built a second
            // time here.
            var target = EstimateCount(input);
            if (target <= 0) return result;

            // The same seed replays the same sample sequence, which keeps the layout stable across
            // recomputes.
            var rng = new Random(input.Seed);
            var sites = new List<Point3d>();
            // Face draws from the same generator after Scatter, so its random spins depend on how
            // many samples Scatter consumed.
            _ = Scatter(input, patch, target, rng, sites);
            Face(input, patch, sites, rng, result);

            LastError = result.Count == 0
                ? "Nothing placed — the objects may be larger than the region."
                : null;
            return result;
        }

        /// <summary>Poisson-disk sites over the patch; returns how many were placed.</summary>
        /// <remarks>
        /// The spatial grid's cell is the search radius: the separation for free rotation, where a
        /// distance test decides, and the padded footprint's diagonal otherwise, where the
        /// neighbours' oriented footprints are tested for overlap.
        /// </remarks>
        private static int Scatter(
            ArrangementInput input,
            MeshRegion patch,
            int target,
            Random rng,
            List<Point3d> sites)
        {
            // Pad the footprint a little, so objects whose edges meet exactly are not tipped
            // either way by floating-point noise.
            var halfW = 0.5 * ((input.FootprintWidth * (1 + TiltAllowance)) + input.SpacingX);
            // Example: a footprint width of 10 with spacing 2 gives halfW = 0.5 × (10.4 + 2) =
            // 6.2.
            var halfD = 0.5 * ((input.FootprintDepth * (1 + TiltAllowance)) + input.SpacingY);
            if (halfW <= 1e-9 || halfD <= 1e-9) return 0;

            // Under random rotation a circle of one separation covers any orientation, so a
            // distance test replaces the footprint test.
            var freeRotation = input.Rotation == RotationMode.Random;
            var separation = Separation(input);

            // At least the spacing requirement, so a hit radius is always one cell ring — the
            // neighbourhood search below can rely on it.
            var cell = freeRotation
                ? separation
                : 2.0 * Math.Sqrt((halfW * halfW) + (halfD * halfD));

            var grid = new SpatialHash(cell);
            var frames = new List<Plane>();
            var near = new List<int>();
            var spin = input.Rotation == RotationMode.Fixed
                ? RhinoMath.ToRadians(input.RotationAngle)
                : 0.0;

            // Sites already in the list are entered into the grid first so new samples keep clear
            // of them; a site whose frame cannot be built is left out of the overlap tests.
            foreach (var existing in sites)
            {
                if (freeRotation)
                {
                    grid.Add(existing);
                    continue;
                }

                if (!FrameAt(input, patch, existing, spin, out var frame)) continue;
                // The grid stores the index into frames, so an entry must be added here before its
                // frame is appended.
                grid.Add(existing, frames.Count);
                frames.Add(frame);
            }

            var placed = 0;
            var attempts = 0;
            var cap = Math.Max(1000, target * AttemptsPerTarget);
            var dry = 0;

            // The loop ends on whichever comes first: the total attempt cap or the run of
            // consecutive rejections.
            while (attempts < cap && dry < ConsecutiveFailureLimit)
            {
                attempts++;

                if (!Sample(input, patch, rng, out var sample, out var normal))
                {
                    dry++;
                    continue;
                }

                // Keep clear of the region's boundary when asked to.
                if (input.KeepInside
                    && input.ClearanceRadius > 0.0
                    && input.IsNearBoundary(sample, input.ClearanceRadius))
                {
                    dry++;
                    continue;
                }

                if (!TryFrame(input, sample, normal, out var frame))
                {
                    dry++;
                    continue;
                }

                var angle = input.Rotation == RotationMode.Random
                    ? rng.NextDouble() * RhinoMath.TwoPI
                    : spin;
                if (Math.Abs(angle) > RhinoMath.ZeroTolerance)
                    frame.Rotate(angle, frame.ZAxis, frame.Origin);

                if (freeRotation)
                {
                    if (grid.HasNeighbourWithin(sample, separation)) { dry++; continue; }
                }
                else
                {
                    near.Clear();
                    // The search radius equals the cell size, so only the neighbouring ring of
                    // cells holds candidates.
                    grid.Neighbours(sample, cell, near);

                    var crowded = false;
                    foreach (var index in near)
                    {
                        // Exact overlap of the two oriented, padded rectangles; zero extra margin
                        // because the padding is already in halfW and halfD.
                        if (!Footprint.Overlap(frame, frames[index], halfW, halfD, 0.0)) continue;
                        crowded = true;
                        break;
                    }

                    if (crowded) { dry++; continue; }
                }

                // The grid, frames and sites grow together; the overlap test relies on a grid
                // index matching a position in frames.
                grid.Add(sample, frames.Count);
                frames.Add(frame);
                sites.Add(sample);
                placed++;
                // A success resets the dry run, so the limit counts only consecutive failures.
                dry = 0;
            }

            return placed;
        }

        /// <summary>Next uniform sample and its local surface normal, or <see langword="false"/>.</summary>
        private static bool Sample(
            ArrangementInput input,
            MeshRegion patch,
            Random rng,
            out Point3d point,
            out Vector3d normal)
        {
            if (patch != null)
                return patch.TrySample(rng, out point, out normal);

            // Closed-region path: a plane with no geometry to bend to, so the normal is the
            // plane's own.
            point = Point3d.Unset;
            normal = input.Plane.ZAxis;

            // Pick a point in the region's box within its plane and keep it if it lies inside.
            var curve = input.Region;
            var plane = input.Plane;
            // The bounding box is taken in the region plane's own coordinates, so px and py below
            // are plane coordinates.
            var box = curve.GetBoundingBox(Transform.ChangeBasis(Plane.WorldXY, plane));
            if (!box.IsValid) return false;

            var px = box.Min.X + (rng.NextDouble() * (box.Max.X - box.Min.X));
            var py = box.Min.Y + (rng.NextDouble() * (box.Max.Y - box.Min.Y));
            var candidate = plane.PointAt(px, py);
            var tolerance = input.Tolerance > 0.0 ? input.Tolerance : 0.001;
            // Rejection sampling: points on or outside the curve are discarded, which keeps
            // accepted points uniform over the enclosed area.
            if (curve.Contains(candidate, plane, tolerance) != PointContainment.Inside)
                return false;
            point = candidate;
            return true;
        }

        /// <summary>Frame at a sample on a mesh: z along the local normal, then yaw about it.</summary>
        private static bool FrameAt(
            ArrangementInput input,
            MeshRegion patch,
            Point3d point,
            double angle,
            out Plane frame)
        {
            frame = Plane.Unset;
            var normal = input.Plane.ZAxis;
            if (patch != null)
            {
                // The mesh's normal at the point closest to the site.
                var mesh = patch.Mesh;
                // Finds the mesh point nearest the site with no distance limit, so a site off the
                // mesh still takes the normal of its nearest face.
                var meshPoint = mesh?.ClosestMeshPoint(point, 0.0);
                normal = meshPoint is not null ? mesh.NormalAt(meshPoint) : Vector3d.Unset;
            }
            if (!normal.IsValid || normal.IsZero) return false;
            if (!TryFrame(input, point, normal, out frame)) return false;

            if (Math.Abs(angle) > RhinoMath.ZeroTolerance)
                frame.Rotate(angle, frame.ZAxis, frame.Origin);
            return true;
        }

        /// <summary>Orients each kept site by its local normal and the rotation mode.</summary>
        private static void Face(
            ArrangementInput input,
            MeshRegion patch,
            List<Point3d> sites,
            Random rng,
            List<Placement> result)
        {
            var angle = input.Rotation == RotationMode.Fixed
                ? RhinoMath.ToRadians(input.RotationAngle)
                : 0.0;

            foreach (var site in sites)
            {
                // Random mode draws a fresh angle per site, so the spin here differs from the one
                // used when the site was tested in Scatter.
                var spin = input.Rotation == RotationMode.Random
                    ? rng.NextDouble() * RhinoMath.TwoPI
                    : angle;

                if (FrameAt(input, patch, site, spin, out var frame))
                    result.Add(new Placement(frame));
            }
        }

        public string LastError { get; private set; }

        private static MeshRegion Patch(ArrangementInput input, out string error)
            => MeshRegion.For(
                input,
                Separation(input),
                "The Random pattern needs a 3-D region on a base object.",
                out error);

        private static bool TryFrame(ArrangementInput input, Point3d point, Vector3d normal, out Plane frame)
            => GapFill.TrySurfaceFrame(input, point, normal, out frame);
    }
}
