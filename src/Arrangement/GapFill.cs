using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace CrowdControl.Arrangement;

/// <summary>
/// Sample-and-reject placement for a patch. Rejection order: an invalid draw, then
/// separation, then a frame the surface will supply.
/// </summary>
internal static class GapFill
{
    // Consecutive failures tolerated before declaring the patch full; a single success
    // resets the count.
    private const int ConsecutiveFailureLimit = 400;
    private const int AttemptsPerMember = 40;

    /// <param name="sample">One uniform draw from the patch; invalid means no draw could be made.</param>
    /// <param name="frameFor">The frame an item stands on at an accepted point; null rejects the point.</param>
    /// <returns>How many points were added to <paramref name="result"/>.</returns>
    internal static int Run(
        double separation,
        IReadOnlyList<Point3d> placed,
        int seed,
        Func<Random, Point3d> sample,
        Func<Point3d, Plane?> frameFor,
        List<Placement> result)
    {
        // Zero separation would make every draw acceptable and the hash cell meaningless, so
        // nothing is placed.
        if (separation <= 1e-9 || sample is null || frameFor is null || result is null)
            return 0;

        // The cell size equals the separation so the 27-cell neighbour scan covers the whole
        // rejection radius.
        var occupied = new SpatialHash(separation);
        if (placed is not null)
        {
            foreach (var point in placed)
            {
                // Existing points are unindexed, so they block new draws without being reported as
                // neighbours.
                if (point.IsValid)
                    occupied.Add(point);
            }
        }

        // A fixed seed repeats the same layout for the same inputs.
        var random = new Random(seed);
        var added = 0;
        var consecutiveFailures = 0;
        // The attempt budget grows with the points already placed, with a floor of 2000.
        var drawn = (placed is null ? 0 : placed.Count) + 1;
        // Example: 100 points already placed gives 101 times 40, or 4040 attempts; 10 gives the
        // floor of 2000.
        var attempts = Math.Max(2000, drawn * AttemptsPerMember);
        for (var attempt = 0; attempt < attempts && consecutiveFailures < ConsecutiveFailureLimit; attempt++)
        {
            var point = sample(random);
            if (!point.IsValid)
            {
                consecutiveFailures++;
                continue;
            }

            // Reject only a proposal that would land closer than the separation to a
            // member already down.
            if (occupied.HasNeighbourWithin(point, separation))
            {
                consecutiveFailures++;
                continue;
            }

            // The frame is built last because it is the costliest test, after the cheap separation
            // check.
            var frame = frameFor(point);
            if (frame is null)
            {
                consecutiveFailures++;
                continue;
            }

            // Accepted points join the hash so later draws keep their distance from them too.
            occupied.Add(point);
            result.Add(new Placement(frame.Value));
            added++;
            consecutiveFailures = 0;
        }

        return added;
    }

    /// <summary>
    /// Surface frame an item stands on at a sampled point: X carries the preferred row
    /// direction projected onto the tangent plane, Y completes them, and Z is the normal.
    /// False when the surface supplies no axis.
    /// </summary>
    internal static bool TrySurfaceFrame(
        ArrangementInput input,
        Point3d point,
        Vector3d normal,
        out Plane frame)
    {
        frame = Plane.Unset;
        // Unitize fails on a zero normal, and the frame cannot be built without a unit Z.
        if (!normal.IsValid || !normal.Unitize())
            return false;

        var x = Flatten(input.Plane.IsValid ? input.Plane.XAxis : Vector3d.XAxis, normal);
        // A row direction perpendicular to the tangent — a wall's vertical run on a roof —
        // projects to nothing, and the surface then gets the direction it can carry.
        if (x.IsZero)
            x = Flatten(input.Plane.IsValid ? input.Plane.YAxis : Vector3d.YAxis, normal);
        // Z as the last fallback still has a tangent part on any surface that is not horizontal.
        if (x.IsZero)
            x = Flatten(Vector3d.ZAxis, normal);
        if (x.IsZero)
            return false;

        // Normal crossed with X gives a right-handed frame whose Z matches the normal.
        var y = Vector3d.CrossProduct(normal, x);
        if (!y.Unitize())
            return false;

        // The origin sits the authored depth back from the sampled point along the normal.
        frame = new Plane(point - normal * input.Depth, x, y);
        return frame.IsValid;
    }

    /// <summary>
    /// Tangent component of a row direction, unitized; zero when the direction has no
    /// run along the surface.
    /// </summary>
    private static Vector3d Flatten(Vector3d v, Vector3d normal)
    {
        // Subtracts the part along the unit normal, leaving the tangent component.
        var flat = v - normal * (v * normal);
        return flat.Unitize() ? flat : Vector3d.Zero;
    }

    /// <summary>
    /// The working rejection distance — the larger of the scaled footprint and the
    /// footprint plus the mean spacing.
    /// </summary>
    internal static double Separation(ArrangementInput input, double minFactor)
    {
        // The footprint size is the mean of width and depth. Example: 2 by 4 gives 3.
        var footprint = 0.5 * (input.FootprintWidth + input.FootprintDepth);
        if (footprint <= 1e-9)
            return 0;

        var withGap = footprint + 0.5 * (input.SpacingX + input.SpacingY);
        // Example: footprint 3, spacings 1 and 3, factor 1.5: max(4.5, 5) gives 5.
        return Math.Max(footprint * minFactor, withGap);
    }

    /// <summary>
    /// The lattice's own clearance — its shorter cell dimension; 0 for a degenerate cell.
    /// </summary>
    internal static double LatticeSeparation(double cellX, double cellY)
    {
        // Absolute values let a mirrored, negative cell still give a positive clearance.
        var depth = Math.Min(Math.Abs(cellX), Math.Abs(cellY));
        return depth > 1e-9 ? depth : 0;
    }
}
