using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;

namespace CrowdControl.Arrangement
{
    /// <summary>
    /// Places members inside a closed region on a square, brick or
    /// hexagonal lattice, flat in the region's plane or draped onto
    /// a base surface.
    /// </summary>
    public sealed class PackArrangement : IArrangement
    {
        // The most candidate positions one call tests before it stops.
        private const int MaxCandidates = 250000;

        // The smallest step, as a fraction of the footprint, that a
        // negative spacing can pull the pitch down to.
        private const double MinStepFactor = 0.1;

        // The row pitch of a hexagonal lattice, as a fraction of the
        // member's depth.
        private static readonly double HexRowFactor =
            System.Math.Sqrt(3.0) / 2.0;

        private readonly PackMode _mode;

        public PackArrangement(PackMode mode = PackMode.Hex)
        {
            _mode = mode;
        }

        public PackMode Mode { get { return _mode; } }

        public string Key { get { return "Pack:" + _mode; } }

        /// <summary>
        /// The display name of the layout.
        /// </summary>
        public string Name
        {
            get
            {
                switch (_mode)
                {
                    case PackMode.Grid:  return "Grid, flat";
                    case PackMode.Brick: return "Brick, flat";
                    default:             return "Hex, flat";
                }
            }
        }

        /// <summary>
        /// The distance from one member to the next along a row,
        /// from one row to the next, and the shift of every other row.
        /// </summary>        
        private bool TrySteps(ArrangementInput input, out double dx,
            out double dy, out double rowOffset)
        {
            dx = dy = rowOffset = 0.0;

            // Without a region curve, chosen faces of a base give the
            // lattice its extent.
            if (!(input?.Region?.IsClosed ?? (input?.Base != null &&
                input.RegionFaces?.Count > 0)))
                return false;

            if (!input.Plane.IsValid)
                return false;

            double width = input.FootprintWidth;
            double depth = input.FootprintDepth;

            // A footprint of zero or near zero gives no lattice, so nothing is placed and the
            // estimate is zero.
            if (width <= 1e-9 ||
                depth <= 1e-9)
                return false;

            // In hex mode the row pitch shrinks from the full depth
            // towards HexRowFactor of it as the roundness goes from 0
            // to 1, so round members nest between those of the row
            // before.
            double rowFactor = 1.0;

            if (_mode == PackMode.Hex)
            {
                double roundness = System.Math.Max(0.0,
                    System.Math.Min(1.0, input.Roundness));

                rowFactor = 1.0 - roundness *
                    (1.0 - HexRowFactor);
            }

            // Spacing may be negative; the step never falls below
            // MinStepFactor of the footprint.
            dx = System.Math.Max(width * MinStepFactor,
                width + input.SpacingX);

            // The row pitch: the depth, times the hex factor when
            // the lattice uses one.
            double rowHeight = depth * rowFactor;

            dy = System.Math.Max(rowHeight * MinStepFactor,
                rowHeight + input.SpacingY);

            // Grid rows line up; brick and hex rows are shifted by
            // half a step.
            rowOffset = (_mode == PackMode.Grid) ? 0.0 : dx * 0.5;

            // Guards the case where spacing pushes both sums negative and the floor is also tiny;
            // a zero step would never advance the walk.
            return dx > 1e-9 &&
                dy > 1e-9;
        }

        /// <summary>
        /// An upper estimate of the positions Generate tests: the
        /// lattice steps counted over the region's bounding box in
        /// the layout plane.
        /// </summary>
        public int EstimateCount(ArrangementInput input)
        {
            if (!TrySteps(input, out double dx, out double dy,
                out double _))
                return 0;

            Transform world = Transform.ChangeBasis(Plane.WorldXY,
                input.Plane);

            BoundingBox box = input.Region?.GetBoundingBox(world) ??
                Patch(input, out _)?.PatchMesh()?
                    .GetBoundingBox(world) ?? BoundingBox.Empty;

            if (!box.IsValid)
                return 0;

            // Floor plus one counts both ends of a span: a 10-wide box with a step of 4 gives
            // posts at 0, 4 and 8, so 3 across.
            double across = System.Math.Floor(
                (box.Max.X - box.Min.X) / dx) + 1.0;

            double down = System.Math.Floor(
                (box.Max.Y - box.Min.Y) / dy) + 1.0;

            if (across < 1.0 || down < 1.0)
                return 0;

            double total = across * down;

            // The product is taken in double so a huge box or tiny step cannot overflow int; it is
            // clamped to int.MaxValue instead.
            return total < int.MaxValue ? (int)total : int.MaxValue;
        }

        /// <summary>
        /// Why the last call to Generate placed nothing on a base
        /// surface; null when it did not fail there.
        /// </summary>
        public string LastError { get; private set; }

        private static bool Guided(ArrangementInput input)
        {
            return input.GuideCurve != null ||
                (input.RowDirection.IsValid &&
                    !input.RowDirection.IsZero);
        }

        public IReadOnlyList<Placement> Generate(ArrangementInput input)
        {
            // Cleared first so a failure from an earlier call is never reported for this one.
            LastError = null;

            var placements = new List<Placement>();

            // With a guide curve or row direction and no base, the
            // region is turned into a base surface and the rows are
            // laid along it.
            if (input != null && input.Base == null && Guided(input))
            {
                // When the region cannot be made into a base surface, the flat lattice below is
                // used instead.
                BaseSurface regionBase = BaseSurface.FromRegion(
                    input.Region, input.Tolerance);

                if (regionBase != null)
                {
                    ArrangementInput whole = input.Copy();

                    whole.Base = regionBase;
                    whole.WholeBase = true;

                    var laid = new RowArrangement(_mode);

                    IReadOnlyList<Placement> grown = laid.Generate(whole);

                    // The row layout's failure reason is passed on so callers read it from this
                    // arrangement.
                    LastError = laid.LastError;

                    return grown;
                }
            }

            if (!TrySteps(input, out double dx, out double dy,
                out double rowOffset))
                return placements;

            Curve region = input.Region;
            Plane plane = input.Plane;

            // The region is measured in the layout plane.
            Transform world = Transform.ChangeBasis(Plane.WorldXY,
                plane);

            // On a base, members are draped onto the region's patch.
            Mesh target = null;

            if (input.Base != null)
            {
                MeshRegion patch = Patch(input, out string error);

                if (patch == null)
                {
                    LastError = error;

                    return placements;
                }

                target = patch.PatchMesh();

                if (target == null)
                {
                    LastError = "Could not build the region patch " +
                        "on the base.";

                    return placements;
                }
            }

            // Without a region curve, the faces' patch is measured.
            BoundingBox box = region?.GetBoundingBox(world) ??
                target.GetBoundingBox(world);

            if (!box.IsValid)
                return placements;

            // A zero or negative tolerance would make every containment test fail, so 1e-3 stands
            // in.
            double tolerance = input.Tolerance > 0.0 ?
                input.Tolerance : 1e-3;

            var random = input.Rotation == RotationMode.Random ?
                new Random(input.Seed) : null;

            double radians = input.Rotation == RotationMode.Fixed ?
                RhinoMath.ToRadians(input.RotationAngle) : 0.0;

            // Order 1 gives no jitter and order 0 the full half step; values outside 0 to 1 are
            // clamped.
            double reach = System.Math.Max(0.0,
                System.Math.Min(1.0, 1.0 - input.Order));

            // A separate generator from the rotation one, seeded from the same seed, so turning
            // jitter on or off does not change the random yaws, and the same seed always repeats
            // the same layout.
            var nudge = reach > 1e-9 ?
                new Random(input.Seed * 397 + 11) : null;

            int candidates = 0;
            int row = 0;

            // Walk from the lower-left corner of the bounding
            // box, stopping just past the limit so a region
            // that lands exactly on a step is not missed by
            // floating point.
            for (double y = box.Min.Y; y <= box.Max.Y + 1e-9; y += dy, row++)
            {
                // Odd rows start shifted by the row offset plus the user offset; even rows always
                // start at the box edge.
                double x = box.Min.X +
                    ((row & 1) == 0 ? 0.0 : rowOffset +
                        input.Offset);

                while (x <= box.Max.X + 1e-9)
                {
                    // The cap counts tested positions, not placed ones, so a huge region with a
                    // tiny step returns a partial set rather than running on.
                    if (++candidates > MaxCandidates)
                        return placements;

                    // Below full order, each member is nudged off
                    // its cell by up to half a step either way.
                    double jitterX = x;
                    double jitterY = y;

                    if (nudge != null)
                    {
                        jitterX += (nudge.NextDouble() - 0.5) * reach * dx;
                        jitterY += (nudge.NextDouble() - 0.5) * reach * dy;
                    }

                    Point3d pt = plane.PointAt(jitterX, jitterY);

                    // Contains in the plane, not in the world:
                    // WorldXY would discard every member of a set
                    // laid out off the world origin. Without a
                    // region curve, the drape onto the faces' patch
                    // below is the inside test.
                    if (region == null ||
                        region.Contains(pt, plane, tolerance) ==
                        PointContainment.Inside)
                    {
                        // With KeepInside, a member closer to the
                        // region edge than the clearance is dropped.
                        if (!input.KeepInside ||
                            input.ClearanceRadius <= 0.0 || // Quick reject before ClosestPoint
                            region == null || // faces: measured on the drape
                            !region.ClosestPoint(pt, out double edgeParam) ||
                            pt.DistanceTo(region.PointAt(edgeParam)) >=
                                input.ClearanceRadius)
                        {
                            // A point that misses the patch on a base is skipped, not reported as
                            // an error; so is one draped onto the chosen faces' edges, or nearer
                            // them than the clearance when kept inside.
                            if (TryFrame(input, plane, pt, target, out Plane frame) &&
                                (region != null || !input.IsNearBoundary(
                                    frame.Origin + frame.ZAxis * input.Depth,
                                    System.Math.Max(tolerance, input.KeepInside ?
                                        input.ClearanceRadius : 0.0))))
                            {
                                double yaw = random != null ?
                                    random.NextDouble() * 2.0 * System.Math.PI :
                                    radians;

                                // A zero yaw skips the rotation so an unrotated frame keeps the
                                // exact layout axes.
                                if (System.Math.Abs(yaw) > 1e-12)
                                {
                                    // Turn the member about its own
                                    // normal.
                                    frame.Rotate(yaw, frame.ZAxis, frame.Origin);
                                }

                                placements.Add(new Placement(frame));
                            }
                        }
                    }

                    x += dx;
                }
            }

            return placements;
        }

        /// <summary>
        /// The patch of the base mesh the members are draped onto:
        /// the chosen faces, the whole base, or the patch the region
        /// curve cuts out. A failure is reported through error.
        /// </summary>
        private static MeshRegion Patch(ArrangementInput input,
            out string error)
        {
            error = null;

            if (input?.Base == null)
            {
                error = "No base surface.";

                return null;
            }

            bool faced = input.RegionFaces != null &&
                input.RegionFaces.Count > 0;

            Curve region = input.RegionOnSurface ?? input.Region;

            if (region == null && !input.WholeBase && !faced)
            {
                error = "No region curve.";

                return null;
            }

            // The mean of the two footprint sides; for a 2 by 4 footprint it is 3.
            double spacing = 0.5 * (System.Math.Abs(input.FootprintWidth) +
                System.Math.Abs(input.FootprintDepth));

            // Path span from whichever geometry has a box - the
            // region when one exists, the base otherwise.
            BoundingBox extent = region != null ?
                region.GetBoundingBox(true) :
                input.Base.Mesh?.GetBoundingBox(true)
                    ?? BoundingBox.Empty;
            
            // The box diagonal; with no box, ten footprints stand in.
            double path = extent.IsValid ?
                extent.Min.DistanceTo(extent.Max) :
                spacing * 10.0;

            // The patch step is at least half a footprint, and no finer than 1/400 of the
            // diagonal: a diagonal of 2000 with spacing 3 gives 5.
            double step = System.Math.Max(spacing * 0.5, path / 400.0);

            // Chosen faces take precedence over the whole base, which takes precedence over the
            // region curve.
            if (faced)
                return MeshRegion.CreateFromFaces(input.Base, step,
                    input.RegionFaces, out error);

            return input.WholeBase ?
                MeshRegion.CreateWholeBase(input.Base, step, out error) :
                MeshRegion.Create(input.Base, region, step,
                    input.RegionSeed, out error);
        }

        /// <summary>
        /// The member's frame. Flat, it sits in the layout plane at
        /// the point. On a base, the point is draped onto the patch
        /// along the plane's normal; X is the layout's X laid onto
        /// the tangent plane (its Y where X stands along the normal),
        /// and the origin is sunk by the depth along the normal.
        /// </summary>
        private static bool TryFrame(ArrangementInput input,
            Plane plane, Point3d pt, Mesh target, out Plane frame)
        {
            if (input.Base == null)
            {
                frame = new Plane(pt, plane.XAxis, plane.YAxis);

                return true;
            }

            frame = Plane.Unset;

            // The point is cast along the layout plane's normal onto the patch.
            if (!BaseSurface.DrapeOnto(target, pt, plane.ZAxis, false,
                out Point3d hit, out Vector3d normal))
                return false;

            // The layout's X laid onto the tangent plane at the hit;
            // where it stands along the normal, the layout's Y is
            // used instead.
            Vector3d heading = Flatten(plane.XAxis, normal);

            if (heading.IsZero)
                heading = Flatten(plane.YAxis, normal);

            if (heading.IsZero)
                return false;

            // Normal cross heading gives a right-handed frame whose Z is the surface normal.
            Vector3d across = Vector3d.CrossProduct(normal, heading);

            if (!across.Unitize())
                return false;

            // Sunk by the depth along the normal.
            frame = new Plane(hit - normal * input.Depth, heading, across);

            // Depth is subtracted along the normal, so a positive depth sinks the member into the
            // base.
            return frame.IsValid;
        }

        /// <summary>
        /// A direction laid onto the plane of the normal, or zero when
        /// nothing is left of it.
        /// </summary> 
        private static Vector3d Flatten(Vector3d v, Vector3d normal)
        {
            // Remove the part along the normal.
            Vector3d flat = v - normal * (v * normal);

            return flat.Unitize() ? flat : Vector3d.Zero;
        }
    }
}
