using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace CrowdControl.Arrangement;

/// <summary>
/// A scalar field along which rows are spaced — the tool's single, shared answer to
/// "spread these across a direction". Rows are the level sets of <see cref="ValueAt"/>:
/// a straight field is exactly a linear guide, and a curved one is the signed distance
/// to the guide, so reversing the direction changes which side and nothing about the spacing.
/// </summary>
public sealed class GuideField
{
    private readonly Vector3d _direction;
    private readonly Point3d[] _guide;
    private readonly Plane _plane;

    private GuideField(Vector3d direction, Vector3d rowReference)
    {
        _direction = direction;
        RowReference = rowReference;
    }

    private GuideField(Point3d[] guide, Plane plane, Vector3d rowReference)
    {
        _guide = guide;
        _plane = plane;
        RowReference = rowReference;
    }

    /// <summary>
    /// The row reference direction — the authored row direction (or zero) for a straight
    /// field, the guide's unit chord for a curved one.
    /// </summary>
    public Vector3d RowReference { get; }

    /// <summary>Whether rows bow along a guide curve rather than straight along a vector.</summary>
    public bool Curved => _guide is not null;

    public static GuideField For(
        ArrangementInput input, MeshRegion patch, double rowSpacing, out string error)
    {
        error = null;

        // A guide curve takes precedence over the row direction; when it fails no straight
        // fallback is tried.
        if (input.GuideCurve is not null)
        {
            var field = FromGuide(input.GuideCurve, patch, rowSpacing);
            if (field is not null)
                return field;

            error = "Could not use that guide curve — it may be a single point, or edge-on to the region.";
            return null;
        }

        var direction = patch.GuideDirection(input.RowDirection);
        if (!direction.Unitize())
        {
            error = "Could not find a direction to lay rows along.";
            return null;
        }

        // The authored row direction is kept as the row reference when it is usable.
        var rowReference = input.RowDirection.IsValid && !input.RowDirection.IsZero
            ? input.RowDirection
            : Vector3d.Zero;
        return new GuideField(direction, rowReference);
    }

    /// <summary>
    /// Lengthened both ways when open, so a curve that stops short of the region still
    /// sweeps its rows across all of it rather than stranding the patch's far half.
    /// </summary>
    private static Curve Reaching(Curve guide, MeshRegion patch)
    {
        if (guide is null || guide.IsClosed)
            return guide;

        // The region's extent where there is one, the curve's own otherwise.
        var reach = patch?.Mesh?.GetBoundingBox(true) is { IsValid: true } box
            ? box.Diagonal.Length
            : guide.GetBoundingBox(true).Diagonal.Length;
        if (reach <= 1e-9)
            return guide;

        try
        {
            // Line extension continues each end straight, so the rows past the ends stay straight.
            var extended = guide.Extend(CurveEnd.Both, reach, CurveExtensionStyle.Line);
            return extended is { IsValid: true } ? extended : guide;
        }
        catch
        {
            return guide;
        }
    }

    private static GuideField FromGuide(Curve guide, MeshRegion patch, double rowSpacing)
    {
        if (guide is null)
            return null;

        // A non-planar guide gets a least-squares plane through 48 samples instead.
        if (!guide.TryGetPlane(out var plane, 0.01) || !plane.IsValid)
        {
            var points = SamplePoints(guide, 48);
            if (points.Count < 2)
                return null;
            if (Plane.FitPlaneToPoints(points, out plane) != PlaneFitResult.Success || !plane.IsValid)
                return null;
        }

        var regionDirection = patch?.GuideDirection() ?? Vector3d.Unset;

        var chord = guide.PointAtEnd - guide.PointAtStart;
        // A closed guide has a zero chord, so the bounding-box diagonal stands in for it.
        if (!chord.Unitize())
        {
            var box = guide.GetBoundingBox(true);
            chord = box.Diagonal;
            if (!chord.Unitize())
                return null;
        }

        // When the guide's plane stands nearly square to the region's direction, the plane
        // is rebuilt on the guide's chord and the chord crossed with that direction.
        if (regionDirection.IsValid && !regionDirection.IsZero &&
            Math.Abs(plane.ZAxis * regionDirection) > 0.9)
        {
            var oriented = Vector3d.CrossProduct(chord, regionDirection);
            if (oriented.Unitize())
            {
                var aligned = new Plane(plane.Origin, chord, oriented);
                if (aligned.IsValid)
                    plane = aligned;
            }
        }

        // Projecting first, so the sampling below runs along the curve already sitting
        // in the plane.
        var projected = Curve.ProjectToPlane(guide, plane) ?? guide;

        // A guide that stops short of the region still has to sweep all of it.
        projected = Reaching(projected, patch);

        // Finer than the row spacing; evenly spaced samples are the fallback when the
        // polyline conversion fails.
        var tolerance = rowSpacing > 1e-9
            ? rowSpacing * 0.25
            : Math.Max(1e-4, guide.GetBoundingBox(true).Diagonal.Length * 0.01);
        var sampled = projected.ToPolyline(tolerance, 0.05, 0.0, 0.0)?.ToPolyline()?.ToArray();
        if (sampled is null || sampled.Length < 2)
        {
            var samples = SamplePoints(projected, 64).ToArray();
            if (samples.Length < 2)
                return null;
            sampled = samples;
        }

        return new GuideField(sampled, plane, chord);
    }

    /// <summary>
    /// The field's value at a point. Straight: the projection onto the direction. Curved:
    /// the distance from the point, flattened onto the guide's plane, to the nearest guide
    /// segment, signed by which side of the guide it lies on.
    /// </summary>
    public double ValueAt(Point3d point)
    {
        if (_guide is null)
            return point.X * _direction.X + point.Y * _direction.Y + point.Z * _direction.Z;

        // Points are flattened onto the guide's plane so height off the plane does not change the
        // value.
        var flat = _plane.ClosestPoint(point);
        var best = double.MaxValue;
        var bestU = 0.0;
        var bestK = 1;

        for (var k = 1; k < _guide.Length; k++)
        {
            var a = _guide[k - 1];
            var dx = _guide[k].X - a.X;
            var dy = _guide[k].Y - a.Y;
            var dz = _guide[k].Z - a.Z;
            var vx = flat.X - a.X;
            var vy = flat.Y - a.Y;
            var vz = flat.Z - a.Z;

            var length2 = dx * dx + dy * dy + dz * dz;
            // Zero-length segments are treated as a single point.
            var u = length2 > 1e-18 ? (vx * dx + vy * dy + vz * dz) / length2 : 0.0;
            // Clamped to the segment so the nearest point never lies past its ends.
            u = u < 0.0 ? 0.0 : u > 1.0 ? 1.0 : u;

            var ox = vx - dx * u;
            var oy = vy - dy * u;
            var oz = vz - dz * u;
            var off = ox * ox + oy * oy + oz * oz;
            if (off < best)
            {
                best = off;
                bestK = k;
                bestU = u;
            }
        }

        var magnitude = Math.Sqrt(best);
        // Points on the guide return 0, where the side would be undefined.
        if (magnitude < 1e-12)
            return 0.0;

        var a0 = _guide[bestK - 1];
        var a1 = _guide[bestK];
        var cp = Vector3d.CrossProduct(a1 - a0, flat - (a0 + (a1 - a0) * bestU));
        // The side comes from the cross product against the plane normal, so reversing the guide
        // flips signs but not magnitudes.
        return cp * _plane.ZAxis >= 0.0 ? magnitude : -magnitude;
    }

    internal static List<Point3d> SamplePoints(Curve curve, int count)
    {
        var points = new List<Point3d>();
        if (curve is null || count < 2)
            return points;

        var domain = curve.Domain;
        for (var i = 0; i < count; i++)
            points.Add(curve.PointAt(domain.ParameterAt(i / (double)(count - 1))));
        return points;
    }
}
