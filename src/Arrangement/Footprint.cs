using Rhino.Geometry;

namespace CrowdControl.Arrangement;

/// <summary>
/// Oriented-rectangle overlap by the separating-axis theorem. Two rectangles overlap
/// exactly when neither projects apart along either rectangle's own local axes, so the
/// test is exact rather than sampled.
/// </summary>
internal static class Footprint
{
    /// <summary>
    /// Whether two placements' footprints intersect — a touching edge does not count.
    /// </summary>
    internal static bool Overlap(
        Plane a, Plane b, double halfWidth, double halfDepth, double tolerance = 0)
        => TryPush(a, b, halfWidth, halfDepth, tolerance, out _);

    /// <summary>
    /// The smallest push along one of the rectangles' axes that separates them, or false
    /// when they do not overlap. Its magnitude is the overlap depth less the tolerance.
    /// </summary>
    internal static bool TryPush(
        Plane a, Plane b, double halfWidth, double halfDepth, double tolerance, out Vector3d push)
    {
        push = Vector3d.Zero;
        var delta = b.Origin - a.Origin;

        // For two rectangles in one plane, these four axes are the only candidate separating axes.
        var axes = new[] { a.XAxis, a.YAxis, b.XAxis, b.YAxis };
        var bestDepth = double.MaxValue;
        var bestAxis = Vector3d.Zero;

        foreach (var axis in axes)
        {
            // Projected half-extent of rectangle A onto the axis; the axes are taken to be unit
            // length.
            var radiusA = System.Math.Abs(halfWidth * (a.XAxis * axis))
                        + System.Math.Abs(halfDepth * (a.YAxis * axis));
            var radiusB = System.Math.Abs(halfWidth * (b.XAxis * axis))
                        + System.Math.Abs(halfDepth * (b.YAxis * axis));

            // A positive gap is the overlap along this axis; touching gives zero, which counts as
            // apart.
            var gap = radiusA + radiusB - System.Math.Abs(delta * axis);
            if (gap <= tolerance)
                return false; // a separating axis exists — no push can help

            if (gap >= bestDepth)
                continue;

            bestDepth = gap;
            // The push points from A toward B, moving B away from A.
            bestAxis = delta * axis >= 0 ? axis : -axis;
        }

        if (bestDepth >= double.MaxValue || bestAxis.IsZero)
            return false;

        // Example: overlap 0.3 with tolerance 0.1 pushes by 0.2, leaving the rectangles exactly at
        // the tolerance.
        push = bestAxis * (bestDepth - tolerance);
        return true;
    }
}
