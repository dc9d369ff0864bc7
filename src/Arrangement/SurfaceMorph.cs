using System;
using Rhino;
using Rhino.Geometry;

namespace CrowdControl.Arrangement
{
    /// <summary>A <see cref="SpaceMorph"/> that carries an object's plan onto the base surface.</summary>
    /// <remarks>
    /// Each point's position in the anchor's plane goes to the nearest point of the base surface,
    /// and its height above the anchor becomes a lift along the surface normal there, so the
    /// object follows the terrain rather than floating in the plane of the region.
    /// </remarks>
    public sealed class SurfaceMorph : SpaceMorph
    {
        private readonly Brep _exact;
        private readonly Mesh _mesh;
        private readonly double _reach;
        private Plane _anchor;

        public SurfaceMorph(Brep exact, Mesh mesh, double reach, double tolerance, bool quick = false)
        {
            _exact = exact;
            _mesh = mesh;
            // A non-positive reach falls back to 1.0, so Carries always searches within a positive
            // distance.
            _reach = reach > 0.0 ? reach : 1.0;

            // Without a positive tolerance, the active document's absolute tolerance is used, then
            // 0.001 when there is no document.
            Tolerance = tolerance > 0.0 ? tolerance : RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;
            QuickPreview = quick;
            PreserveStructure = false;
        }

        /// <summary>An independent copy, for a worker thread.</summary>
        public SurfaceMorph Fork()
            => new SurfaceMorph(_exact?.DuplicateBrep(), _mesh?.DuplicateMesh(), _reach, Tolerance, QuickPreview);

        /// <summary>
        /// Aims the morph at a frame: where the prototype's origin lands, and what lies above it.
        /// </summary>
        public void Aim(Plane frame, double depth)
        {
            _anchor = frame;
            if (Math.Abs(depth) > RhinoMath.ZeroTolerance)
                _anchor.Origin = frame.Origin + (frame.ZAxis * depth);
        }

        /// <summary>False when the base surface lies out of reach of the anchor.</summary>
        public bool Carries()
        {
            return TryBase(_anchor.Origin, _reach, out _, out _);
        }

        public override Point3d MorphPoint(Point3d point)
        {
            // A point's place in the anchor's plane finds its foot on the surface; its height
            // above the anchor lifts it along the normal there.
            var relative = point - _anchor.Origin;
            // Coordinates of the point in the anchor frame: its position along the two in-plane
            // axes and its height above the plane.
            var along = relative * _anchor.XAxis;
            var across = relative * _anchor.YAxis;
            var above = relative * _anchor.ZAxis;

            var inPlane = _anchor.Origin + (_anchor.XAxis * along) + (_anchor.YAxis * across);
            // A limit of 0 asks for the closest point without a distance cap; if none is found,
            // the point stays where it was.
            if (!TryBase(inPlane, 0.0, out var foot, out var normal))
                return point;

            // The normal is flipped to the anchor's side, so a positive height always lifts away
            // from the surface on that side.
            if (normal * _anchor.ZAxis < 0.0) normal = -normal;
            return foot + (normal * above);
        }

        /// <summary>Where the base surface is closest to a point, and its unit normal.</summary>
        private bool TryBase(Point3d at, double limit, out Point3d on, out Vector3d normal)
        {
            on = Point3d.Unset;
            normal = Vector3d.ZAxis;

            try
            {
                if (_exact is not null)
                {
                    if (!_exact.ClosestPoint(
                            at, out var near, out _, out _, out _, limit > 0.0 ? limit : 0.0, out var direction))
                        return false;
                    if (!near.IsValid || !direction.Unitize()) return false;
                    // The distance is checked again here, so a point returned beyond the limit is
                    // still rejected.
                    if (limit > 0.0 && near.DistanceTo(at) > limit) return false;

                    on = near;
                    normal = direction;
                    return true;
                }

                if (_mesh is null) return false;

                var hit = _mesh.ClosestMeshPoint(at, limit > 0.0 ? limit : 0.0);
                if (hit is null) return false;

                var point = hit.Point;
                if (limit > 0.0 && point.DistanceTo(at) > limit) return false;

                var meshNormal = _mesh.NormalAt(hit);
                if (!meshNormal.Unitize()) return false;

                on = point;
                normal = meshNormal;
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
