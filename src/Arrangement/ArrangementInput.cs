using System.Collections.Generic;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace CrowdControl.Arrangement
{
    /// <summary>
    /// Everything an arrangement engine needs — intentionally free of any window rule, selection or
    /// library policy so that a rule-driven run and a manual run hand the engine the same data.
    /// </summary>
    public sealed class ArrangementInput
    {
        /// <summary>The 2D boundary of the arrangement. Points follow its shape and sit inside it.</summary>
        public Curve Region { get; set; }

        /// <summary>Optional 3D guide curve.</summary>
        public Curve GuideCurve { get; set; }

        /// <summary>
        /// Optional boundary already sitting on <see cref="Base"/>. When present it takes
        /// precedence over <see cref="Region"/> as the boundary.
        /// </summary>
        public Curve RegionOnSurface { get; set; }

        /// <summary>The plane the arrangement is spanned and oriented in.</summary>
        public Plane Plane { get; set; }

        /// <summary>
        /// The base surface the arrangement is laid on. Null when there is none; engines
        /// that need one fall back to <see cref="Plane"/>.
        /// </summary>
        public BaseSurface Base { get; set; }

        /// <summary>Span the whole base surface rather than only the boundary's footprint.</summary>
        public bool WholeBase { get; set; }

        /// <summary>More than one boundary. When set, these are the boundaries in force.</summary>
        public IReadOnlyList<Curve> BoundaryCurves { get; set; }

        /// <summary>The boundaries an engine must stay inside — all of them, not just the first.</summary>
        public IReadOnlyList<Curve> EffectiveBoundaries
            => BoundaryCurves ?? ((RegionOnSurface ?? Region) is { } c
                ? new[] { c }
                : System.Array.Empty<Curve>());

        /// <summary>True if a point falls within <paramref name="clearance"/> of ANY boundary.</summary>
        public bool IsNearBoundary(Point3d point, double clearance)
        {
            // Null boundaries are skipped, so a list containing nulls still tests the rest.
            foreach (var c in EffectiveBoundaries)
            {
                if (c == null) continue;
                // A boundary whose closest point cannot be found is treated as not near.
                if (!c.ClosestPoint(point, out var t)) continue;
                // The comparison is strict, so a point exactly at the clearance distance is not
                // within it.
                if (point.DistanceTo(c.PointAt(t)) < clearance)
                    return true;
            }
            return false;
        }

        /// <summary>When set, the engine works in this surface's UV space (decided by the window).</summary>
        public bool UseSurfaceUv { get; set; }

        /// <summary>An optional mesh whose UVs serve as the UV field.</summary>
        public Mesh GuideUvMesh { get; set; }

        /// <summary>Distance the copies are offset off the boundary.</summary>
        public double Offset { get; set; }

        /// <summary>Distance the copies are set into the surface.</summary>
        public double Depth { get; set; }

        /// <summary>Footprint width of a copy. Zero means none was set.</summary>
        public double FootprintWidth { get; set; }

        /// <summary>Footprint depth of a copy.</summary>
        public double FootprintDepth { get; set; }

        /// <summary>Extra rounding of the footprint. Zero is the footprint exactly as drawn.</summary>
        public double Roundness { get; set; }

        /// <summary>Distance between neighbours along a row.</summary>
        public double SpacingX { get; set; }

        /// <summary>Distance between rows.</summary>
        public double SpacingY { get; set; }

        /// <summary>Shallow copy for a callee that overrides one field.</summary>
        internal ArrangementInput Copy() => (ArrangementInput)MemberwiseClone();

        /// <summary>Close the gaps along the row.</summary>
        public bool FillGaps { get; set; }

        /// <summary>How placed copies are turned.</summary>
        public RotationMode Rotation { get; set; }

        /// <summary>The fixed turn a copy takes, where <see cref="Rotation"/> asks for one.</summary>
        public double RotationAngle { get; set; }

        /// <summary>Seed for the random parts of an arrangement.</summary>
        public int Seed { get; set; }

        /// <summary>Keep every placed shape inside the region.</summary>
        public bool KeepInside { get; set; }

        /// <summary>Clearance radius kept around each copy.</summary>
        public double ClearanceRadius { get; set; }

        /// <summary>The faces the region covers.</summary>
        public IReadOnlyCollection<int> RegionFaces { get; set; }

        /// <summary>
        /// Unset means no seed point was given.
        /// </summary>
        public Point3d RegionSeed { get; set; } = Point3d.Unset;

        /// <summary>
        /// Along-row direction. Unset for the packed layouts, which take no direction.
        /// </summary>
        public Vector3d RowDirection { get; set; } = Vector3d.Unset;

        /// <summary>
        /// Defaults to 1.0 when not set.
        /// </summary>
        public double Order { get; set; } = 1.0;

        /// <summary>
        /// Defaults to 0.001 when not set.
        /// </summary>
        public double Tolerance { get; set; } = 0.001;
    }
}
