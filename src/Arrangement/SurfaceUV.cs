using System;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render;

namespace CrowdControl.Arrangement
{
    /// <summary>
    /// Reading a base's mesh texture mapping, for the UV surface regime.
    /// </summary>
    /// <remarks>
    /// A world point maps to the layout through its closest mesh point and the barycentric
    /// weights of that point's face.
    /// </remarks>
    public static class SurfaceUV
    {
        /// <summary>
        /// Mesh for a base, carrying its <i>active</i> texture mapping's coordinates.
        /// </summary>
        /// <remarks>
        /// When the object has a texture mapping channel, its mapping replaces the coordinates the
        /// mesh carries.
        /// </remarks>
        public static Mesh MeshFor(RhinoObject obj, RhinoDoc doc)
        {
            if (obj is null) return null;

            try
            {
                // A mesh object is copied before any mapping is applied, so the document's own
                // geometry is never changed.
                if (obj.Geometry is Mesh native && native.Vertices.Count > 0)
                {
                    var copy = native.DuplicateMesh();
                    ApplyActiveMapping(obj, copy);
                    return HasUsableUVs(copy) ? copy : null;
                }

                // Render meshes are used when present and joined into one; otherwise the base
                // geometry is meshed directly.
                var mesh = Joined(obj.GetMeshes(MeshType.Render)) ?? BaseSurface.MeshGeometry(obj.Geometry);
                if (mesh is null || mesh.Vertices.Count == 0) return null;

                ApplyActiveMapping(obj, mesh);

                // A sphere without a mapping of its own gets an equal-area layout in v.
                EqualAreaSphere(obj, mesh, doc);

                return HasUsableUVs(mesh) ? mesh : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Replaces an unwrapped sphere's layout with an equal-area one.
        /// </summary>
        /// <remarks>
        /// Each vertex's v becomes ½(sinφ+1) from its latitude φ, so equal bands of v hold equal
        /// areas of the sphere; u is kept as given. Objects that carry any texture mapping channel
        /// are left alone.
        /// </remarks>
        private static void EqualAreaSphere(RhinoObject obj, Mesh mesh, RhinoDoc doc)
        {
            var channels = obj.GetTextureChannels();
            // Any channel, even one ApplyActiveMapping could not apply, leaves the layout
            // unchanged.
            if (channels is not null && channels.Length > 0) return;

            var tolerance = doc?.ModelAbsoluteTolerance ?? RhinoMath.SqrtEpsilon;
            if (!TryGetSphere(obj.Geometry, tolerance, out var sphere)) return;

            var count = mesh.Vertices.Count;
            // Needs one coordinate per vertex; otherwise indices would not line up and the layout
            // is left alone.
            if (mesh.TextureCoordinates.Count != count) return;

            var axis = sphere.NorthPole - sphere.Center;
            if (!axis.Unitize()) return;

            for (var i = 0; i < count; i++)
            {
                var sine = ((Point3d)mesh.Vertices[i] - sphere.Center) * axis / sphere.Radius;
                // Clamped to [-1, 1] because mesh vertices can fall slightly off the true sphere.
                sine = sine < -1.0 ? -1.0 : sine > 1.0 ? 1.0 : sine;

                var old = mesh.TextureCoordinates[i];
                // Example: a vertex on the equator has sine 0 and gets v = 0.5; the north pole
                // gets v = 1.
                mesh.TextureCoordinates[i] = new Point2f(old.X, (float)(0.5 * (sine + 1.0)));
            }
        }

        /// <summary>The single sphere a closed spherical surface or brep carries, if any.</summary>
        private static bool TryGetSphere(GeometryBase geometry, double tolerance, out Sphere sphere)
        {
            sphere = Sphere.Unset;

            if (geometry is Brep brep)
                return brep.Faces.Count == 1 && brep.Faces[0].TryGetSphere(out sphere, tolerance);

            return geometry is Surface surface && surface.TryGetSphere(out sphere, tolerance);
        }

        /// <summary>Replaces the coordinates with those of the object's active mapping, when set.</summary>
        private static void ApplyActiveMapping(RhinoObject obj, Mesh mesh)
        {
            var channels = obj.GetTextureChannels();
            if (channels is null || channels.Length == 0) return;

            // Channel 1 is preferred when present; otherwise the first channel listed is used.
            var channel = channels.Contains(1)
                ? 1
                : channels[0];

            var mapping = obj.GetTextureMapping(channel, out var transform);
            if (mapping is null) return;

            try { mesh.SetTextureCoordinates(mapping, transform, false); }
            catch { /* Keep what the geometry carries. */ }
        }

        private static Mesh Joined(Mesh[] meshes)
        {
            if (meshes is null || meshes.Length == 0) return null;

            var joined = new Mesh();
            foreach (var mesh in meshes)
            {
                if (mesh is not null) joined.Append(mesh);
            }
            return joined.Vertices.Count > 0 ? joined : null;
        }

        /// <summary>True when the mesh carries a real, two-dimensional layout.</summary>
        /// <remarks>A layout collapsed in u or in v does not count.</remarks>
        public static bool HasUsableUVs(Mesh mesh)
        {
            var count = mesh?.TextureCoordinates.Count ?? 0;
            if (count == 0 || count != mesh.Vertices.Count) return false;

            var minU = double.MaxValue;
            var maxU = double.MinValue;
            var minV = double.MaxValue;
            var maxV = double.MinValue;

            for (var i = 0; i < count; i++)
            {
                var uv = mesh.TextureCoordinates[i];
                if (uv.X < minU) minU = uv.X;
                if (uv.X > maxU) maxU = uv.X;
                if (uv.Y < minV) minV = uv.Y;
                if (uv.Y > maxV) maxV = uv.Y;
            }

            // Both ranges must exceed 1e-9; a layout flat in either direction cannot give a
            // position.
            return (maxU - minU) > 1e-9 && (maxV - minV) > 1e-9;
        }

        /// <summary>
        /// Texture coordinates of the point on a mesh nearest to it, by its face's own weights.
        /// </summary>
        /// <remarks>
        /// Corners with zero weight, such as a triangle's repeated fourth corner, are skipped.
        /// </remarks>
        public static bool TryToLayout(Mesh uvMesh, Point3d world, out Point2d layout)
        {
            layout = Point2d.Unset;
            if (uvMesh is null || uvMesh.TextureCoordinates.Count != uvMesh.Vertices.Count)
                return false;

            var point = uvMesh.ClosestMeshPoint(world, 0.0);
            if (point is null) return false;

            var face = uvMesh.Faces[point.FaceIndex];
            // A triangle repeats a corner as D; the zero-weight check below keeps it from being
            // counted twice.
            var indices = new[] { face.A, face.B, face.C, face.D };

            var u = 0.0;
            var v = 0.0;
            for (var c = 0; c < 4; c++)
            {
                var weight = point.T[c];
                if (weight == 0.0) continue;

                var index = indices[c];
                // Indices outside the coordinate list are skipped, so the weights used may not add
                // up to one.
                if (index < 0 || index >= uvMesh.TextureCoordinates.Count) continue;

                var coordinate = uvMesh.TextureCoordinates[index];
                u += weight * coordinate.X;
                v += weight * coordinate.Y;
            }

            layout = new Point2d(u, v);
            return true;
        }

        /// <summary>
        /// Direction a curve runs in the base's texture layout, as an angle.
        /// </summary>
        /// <remarks>
        /// The principal axis of points sampled along the curve gives the way the curve mostly
        /// goes in the layout; its sign is immaterial.
        /// </remarks>
        public static bool TryLayoutDirection(Mesh uvMesh, Curve guide, out double radians)
        {
            radians = 0.0;
            if (uvMesh is null || guide is null) return false;

            const int stations = 32;

            var uvs = new System.Collections.Generic.List<Point2d>(stations);
            var domain = guide.Domain;
            for (var i = 0; i < stations; i++)
            {
                // Stations run evenly in parameter, both ends included, not evenly in length.
                var point = guide.PointAt(domain.ParameterAt(i / (double)(stations - 1)));
                if (TryToLayout(uvMesh, point, out var uv)) uvs.Add(uv);
            }
            // With fewer than two mapped points there is no spread from which to read a direction.
            if (uvs.Count < 2) return false;

            var meanU = uvs.Average(p => p.X);
            var meanV = uvs.Average(p => p.Y);

            var sUU = 0.0;
            var sVV = 0.0;
            var sUV = 0.0;
            foreach (var uv in uvs)
            {
                var du = uv.X - meanU;
                var dv = uv.Y - meanV;
                sUU += du * du;
                sVV += dv * dv;
                sUV += du * dv;
            }

            // Every sample mapped to the same layout point, so no axis can be defined.
            if (sUU + sVV <= 1e-18) return false;

            // Angle of the covariance's principal axis; directions a half-turn apart read as the
            // same.
            radians = 0.5 * Math.Atan2(2.0 * sUV, sUU - sVV);
            return true;
        }
    }
}
