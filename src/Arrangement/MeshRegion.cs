using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino.Collections;
using Rhino.Geometry;
using Rhino.Geometry.Collections;

namespace CrowdControl.Arrangement
{
    /// <summary>
    /// A fillable area from the mesh itself, not from a curve.
    ///
    /// <para>A curve outlines a region. Once triangle adjacency is known, "find the region the
    /// curve went around" stops being a geometric guess — it is a flood fill to a wall.</para>
    ///
    /// <para>The wall is not only the curve's own faces. On a base mesh coarser than the
    /// curve's segments a straight section of it can run across the middle of a face with no
    /// vertex on it, and the fill would walk straight over that face. So the barrier is every
    /// face around each vertex of the crossed faces, as well as the crossings themselves.</para>
    /// </summary>
    public sealed class MeshRegion
    {
        /// <summary>Never fill more than this fraction of the mesh. If closing the region off has you past it, we are filling the wrong side.</summary>
        private const double MaxFillFraction = 0.9;

        /// <summary>
        /// Samples taken along the curve, per curve-length/mesh-edge. Denser than the
        /// mesh's own spacing: a straight section of the curve can cross a face between
        /// two of its own vertices.
        /// </summary>
        private const double BarrierSampleDensity = 3.0;

        /// <summary>Fewest mesh faces across the region's extent.</summary>
        private const double FacesAcrossRegion = 100.0;

        /// <summary>
        /// Most faces the region may have across its extent, so that resolving a small
        /// footprint does not mean handing every field a huge mesh.
        /// </summary>
        private const double MaxFacesAcrossRegion = 400.0;

        private readonly Mesh _mesh;
        private readonly List<int> _faces;
        private readonly double[] _cumulativeArea;
        private readonly double _area;

        /// <summary>The region's faces extracted as their own mesh, built on first request.</summary>
        private Mesh _patchMesh;

        /// <summary>Faces whose normal lies this close to a direction count as starved against it.</summary>
        private const double StarvedDot = 0.8;

        /// <summary>Faces sampled across the base when reading which way it faces.</summary>
        private const int FacingSamples = 24;

        /// <summary>
        /// The last region built. One entry is enough: rebuilding the same region repeatedly
        /// is the usual case. Keyed on what the region is built from rather than on the input
        /// object's identity, because identity alone gets stale when the shape is rebuilt in
        /// place or the base moved.
        /// </summary>
        private static MeshRegion _memo;
        private static string _memoKey;

        private const double PerimeterSlack = 4.0;

        /// <summary>
        /// The mesh edge length to arrange on, in the same units as the separation.
        ///
        /// <para>Half the footprint, but never coarser than the region's extent divided by
        /// <see cref="FacesAcrossRegion"/> and never finer than it divided by
        /// <see cref="MaxFacesAcrossRegion"/>.</para>
        /// </summary>
        public static double ResolutionFor(double footprint, double regionSpan)
        {
            // Without this guard the coarsest and finest edges would both be zero or negative and
            // the edge length would collapse.
            if (regionSpan <= 1e-09)
            {
                // No usable extent — a degenerate region, or one whose size cannot be read.
                return Math.Max(1e-06, footprint * 0.5);
            }

            // The coarsest allowed edge: 100 faces across the span. For a span of 50, coarsest =
            // 0.5 and finest = 0.125.
            var coarsest = regionSpan / FacesAcrossRegion;
            var finest = regionSpan / MaxFacesAcrossRegion;

            var target = footprint > 1e-09
                ? Math.Min(footprint * 0.5, coarsest)
                : coarsest;

            // The target is never above coarsest, so this clamps it to [finest, coarsest].
            // Footprint 0.6 on a span of 50 gives min(0.3, 0.5) = 0.3, kept; footprint 0.1 gives
            // 0.05, raised to 0.125.
            return Math.Max(finest, target);
        }

        /// <summary>The cached answer of <see cref="GuideDirection()"/>.</summary>
        private Vector3d _guide = Vector3d.Unset;

        private MeshRegion(Mesh mesh, List<int> faces, double[] cumulativeArea, double area)
        {
            _mesh = mesh;
            _faces = faces;
            _cumulativeArea = cumulativeArea;
            _area = area;
        }

        public double Area => _area;

        /// <summary>Mesh faces inside the region.</summary>
        public int FaceCount => _faces.Count;

        /// <summary>The base's mesh itself.</summary>
        public Mesh Mesh => _mesh;

        /// <summary>The region's own faces as a standalone mesh. Null if it cannot be extracted.</summary>
        public Mesh PatchMesh()
        {
            if (_patchMesh != null) return _patchMesh;
            try
            {
                var dup = _mesh.DuplicateMesh();
                var patch = dup.Faces.ExtractFaces(_faces);
                patch?.Faces.ConvertQuadsToTriangles();
                _patchMesh = patch;
            }
            catch (Exception) { _patchMesh = null; }
            return _patchMesh;
        }

        /// <summary>
        /// A direction lying along the region — the one that bows the fewest faces.
        ///
        /// <para>Each face votes with its area; the direction with the least area of faces
        /// nearly facing along it wins, and ties go to the one with the least overall bow.</para>
        /// </summary>
        public Vector3d GuideDirection() => GuideDirection(Vector3d.Unset);

        /// <summary>
        /// The direction along the region the pieces run in, given a row direction it must
        /// be perpendicular to.
        ///
        /// <para>Passing <see cref="Vector3d.Unset"/> gives the unconstrained answer, which
        /// is cached.</para>
        /// </summary>
        public Vector3d GuideDirection(Vector3d rowDirection)
        {
            var perpendicular = rowDirection.IsValid && !rowDirection.IsZero;

            // Only the unconstrained answer is cached; a constrained call always recomputes,
            // because its answer depends on the row direction.
            if (!perpendicular && _guide.IsValid) return _guide;

            // Merge normals in quantized buckets before voting, so a handful of noisy faces
            // cannot carry the vote.
            var buckets = new Dictionary<(int, int, int), (Vector3d Sum, double Area)>();
            foreach (var index in _faces)
            {
                var normal = FaceNormal(index);
                if (!normal.IsValid || normal.IsZero) continue;

                var area = FaceArea(_mesh, index);
                // Each component is rounded to a step of 1/12, so normals within about 0.04 of
                // each other share a bucket and vote as one.
                var q = ((int)Math.Round(normal.X * 12), (int)Math.Round(normal.Y * 12), (int)Math.Round(normal.Z * 12));
                if (buckets.TryGetValue(q, out var held))
                    buckets[q] = (held.Sum + normal * area, held.Area + area);
                else
                    buckets[q] = (normal * area, area);
            }

            // An empty vote still caches X when unconstrained, so later calls do not redo the
            // loop.
            if (buckets.Count == 0) return perpendicular ? PerpendicularTo(rowDirection) : (_guide = Vector3d.XAxis);

            var voters = new List<(Vector3d Dir, double Weight)>(buckets.Count);
            double totalWeight = 0;
            foreach (var bucket in buckets.Values)
            {
                var bucketDir = bucket.Sum;
                // Opposite normals in one bucket can cancel to zero; such a bucket is dropped
                // along with its area.
                if (!bucketDir.Unitize()) continue;
                voters.Add((bucketDir, bucket.Area));
                totalWeight += bucket.Area;
            }

            if (voters.Count == 0 || totalWeight <= 0) return perpendicular ? PerpendicularTo(rowDirection) : (_guide = Vector3d.XAxis);

            // Score each direction: the area of faces that sit nearly across it, then their bow.
            Vector3d best = Vector3d.XAxis;
            double bestStarved = double.MaxValue;
            double bestBow = double.MaxValue;
            // When a row direction is given, only directions perpendicular to it count.
            foreach (var direction in perpendicular
                ? PerpendicularFamily(rowDirection, 720)
                : HemisphereDirections(1200))
            {
                double starved = 0, bow = 0;
                foreach (var v in voters)
                {
                    var dir = v.Dir;
                    var area = v.Weight;

                    // Absolute value because a direction and its reverse are the same lay line;
                    // this is why only a hemisphere is searched.
                    var dot = Math.Abs(direction * dir);
                    bow += area * dot * dot;
                    // Area whose normal is within about 37 degrees of this direction (cos 0.8)
                    // counts as starved against it.
                    if (dot > StarvedDot) starved += area;
                }

                starved /= totalWeight;
                bow /= totalWeight;

                // Starved area decides first with a 1e-6 tolerance; only within that tolerance
                // does the lower bow break the tie.
                if (starved < bestStarved - 1e-06 ||
                    (starved < bestStarved + 1e-06 && bow < bestBow))
                {
                    bestStarved = starved;
                    bestBow = bow;
                    best = direction;
                }
            }

            // Constrained results must not overwrite the cached unconstrained guide.
            return perpendicular ? best : (_guide = best);
        }

        /// <summary>
        /// Directions perpendicular to one axis, at equal steps of rotation about it over a
        /// half turn, starting from <see cref="PerpendicularTo"/>.
        /// </summary>
        private static IEnumerable<Vector3d> PerpendicularFamily(Vector3d axis, int count)
        {
            var start = PerpendicularTo(axis);
            var binormal = Vector3d.CrossProduct(axis, start);
            // A zero binormal means the axis itself could not be unitized; the single fallback
            // direction is all that is offered.
            if (!binormal.Unitize()) { yield return start; yield break; }

            for (var i = 0; i < count; i++)
            {
                // Angles run over [0, π) only; the other half turn gives the same lines reversed.
                var angle = Math.PI * i / count;
                yield return start * Math.Cos(angle) + binormal * Math.Sin(angle);
            }
        }

        /// <summary>One direction at right angles to an axis, chosen deterministically.</summary>
        private static Vector3d PerpendicularTo(Vector3d axis)
        {
            // Unitize works on the local copy, so the caller's vector is unchanged.
            if (!axis.Unitize()) return Vector3d.XAxis;

            // The seed is an axis the input is not nearly parallel to, so the cross product cannot
            // vanish.
            var seed = Math.Abs(axis.X) < 0.9 ? Vector3d.XAxis : Math.Abs(axis.Y) < 0.9 ? Vector3d.YAxis : Vector3d.ZAxis;
            var result = Vector3d.CrossProduct(axis, seed);
            return result.Unitize() ? result : Vector3d.XAxis;
        }

        /// <summary>
        /// Directions spread evenly over the upper hemisphere — one per parallel line, since
        /// sign never matters here.
        /// </summary>
        private static IEnumerable<Vector3d> HemisphereDirections(int count)
        {
            // Golden angle, about 2.40 radians; successive points land far apart in azimuth,
            // spreading them evenly.
            var golden = Math.PI * (3.0 - Math.Sqrt(5.0));

            for (var i = 0; i < count; i++)
            {
                // Heights run from 0.5/count up to just under 1, so z is always positive and no
                // direction repeats its opposite.
                var z = (i + 0.5) / count;
                var ring = Math.Sqrt(Math.Max(0, 1.0 - z * z));
                var angle = golden * i;
                yield return new Vector3d(ring * Math.Cos(angle), ring * Math.Sin(angle), z);
            }
        }

        private Vector3d FaceNormal(int index)
        {
            // Stored normals are used when present; the guard covers meshes whose normal list is
            // shorter than the face list.
            if (_mesh.FaceNormals.Count > index)
            {
                var stored = (Vector3d)_mesh.FaceNormals[index];
                if (stored.IsValid && !stored.IsZero && stored.Unitize()) return stored;
            }

            // The fallback uses only A, B, C, so a non-planar quad gets its first triangle's
            // normal.
            var f = _mesh.Faces[index];
            var a = _mesh.Vertices[f.A];
            var b = _mesh.Vertices[f.B];
            var c = _mesh.Vertices[f.C];
            var normal = Vector3d.CrossProduct(
                new Vector3d(b.X - a.X, b.Y - a.Y, b.Z - a.Z),
                new Vector3d(c.X - a.X, c.Y - a.Y, c.Z - a.Z));
            return normal.Unitize() ? normal : Vector3d.ZAxis;
        }

        /// <summary>Build the region a curve encloses on the base, choosing the seed automatically.</summary>
        public static MeshRegion Create(BaseSurface surface, Curve region, double maxEdge, out string error) =>
            Create(surface, region, maxEdge, Point3d.Unset, out error);

        /// <summary>Build the region described by an <see cref="ArrangementInput"/>: named faces first, then a curve, then the whole base.</summary>
        public static MeshRegion For(ArrangementInput input, double separation, string needsBase, out string error)
        {
            error = null;
            if (input?.Base == null) { error = needsBase; return null; }

            var baseSurface = input.Base;

            bool named = input.RegionFaces != null && input.RegionFaces.Count > 0;
            var curve = input.RegionOnSurface ?? input.Region;
            if (curve == null && !input.WholeBase && !named) { error = "No region curve."; return null; }

            // Read once for the whole build, so the resolution is a pure function of the
            // arguments and the memo can hold.
            var bounds = curve?.GetBoundingBox(true) ?? baseSurface.Mesh?.GetBoundingBox(true) ?? BoundingBox.Empty;
            var footprint = bounds.IsValid ? bounds.Min.DistanceTo(bounds.Max) : separation * 10;
            // The separation is passed as the footprint, so the edge length comes out near half of
            // it within the span's limits.
            var maxEdge = ResolutionFor(separation, footprint);

            // Named faces win even when a curve or whole-base flag is also set.
            if (named) return CreateFromFaces(baseSurface, maxEdge, input.RegionFaces, out error);

            if (!input.WholeBase) return Create(baseSurface, curve, maxEdge, input.RegionSeed, out error);
            return CreateWholeBase(baseSurface, maxEdge, out error);
        }

        public static MeshRegion Create(BaseSurface surface, Curve region, double maxEdge, Point3d seed, out string error)
        {
            error = null;
            if (surface == null || region == null) { error = "No base surface or region."; return null; }

            var key = MemoKey(surface, region, maxEdge, seed);
            // The key covers everything the build reads, so a hit returns the same object,
            // including the shared mesh.
            if (_memo != null && _memoKey == key) return _memo;

            var mesh = surface.MeshNoCoarserThan(maxEdge);
            if (mesh == null || mesh.Faces.Count == 0) { error = "The base has no mesh faces."; return null; }

            var barrier = BarrierFaces(mesh, region);
            if (barrier.Count == 0) { error = "The region curve does not lie on the base surface."; return null; }

            // The curve's own faces are not the whole wall: a section of it laid straight
            // across a face of a coarser mesh can let the fill slip past between samples.
            var block = WithVertexRing(mesh, barrier);

            // The seed says which side is wanted when there is more than one; without one,
            // a fill that takes most of the mesh is taken to be the outside.
            var enclosedLimit = seed.IsValid ? Math.Max(1, mesh.Faces.Count - block.Count - 1) : (int)(mesh.Faces.Count * MaxFillFraction);
            List<int> filled = null;
            foreach (var candidate in SeedCandidates(mesh, region, block, seed))
            {
                var result = Fill(mesh, candidate, block, enclosedLimit, out var leaked);
                // A leaked or empty fill moves on to the next candidate, which may lie on the
                // other side of the wall.
                if (!leaked && result.Count > 0) { filled = result; break; }

                // An explicit seed is how the caller says which side is wanted, so only the
                // first candidate is tried rather than quietly filling the other side.
                if (seed.IsValid) break;
            }

            if (filled == null) { error = "Could not tell inside from outside for this region — its boundary may not close on the base surface."; return null; }

            // Grow one face back out over the ring, stopping at the curve's own faces.
            var grown = new HashSet<int>(filled);
            foreach (var index in filled)
                foreach (var neighbour in mesh.Faces.AdjacentFaces(index))
                    if (!barrier.Contains(neighbour)) grown.Add(neighbour);

            filled = grown.ToList();
            // When even the grown fill is empty the curve's own faces stand in, with a warning
            // rather than failure.
            if (filled.Count == 0) { filled = barrier.ToList(); error = "The region is narrow for this base mesh — members may sit slightly outside it."; if (filled.Count == 0) { error = "The region encloses no surface."; return null; } }
            else if (Escaped(mesh, filled, region)) { error = "The region boundary does not close on this base — try a finer base mesh, or a region curve that lies on it more precisely."; return null; }

            // Running totals in face order; TrySample binary-searches them, so the order must
            // match _faces.
            var cumulative = new double[filled.Count];
            double running = 0;
            for (var i = 0; i < filled.Count; i++)
            {
                running += FaceArea(mesh, filled[i]);
                cumulative[i] = running;
            }

            // Without positive area TrySample would scale every draw to zero.
            if (running <= 1e-12) { error = "The region encloses no measurable area."; return null; }

            var built = new MeshRegion(mesh, filled, cumulative, running);
            _memo = built;
            _memoKey = key;
            return built;
        }

        /// <summary>
        /// The whole base, as a region: its largest connected run of faces.
        /// </summary>
        public static MeshRegion CreateWholeBase(BaseSurface surface, double maxEdge, out string error)
        {
            error = null;
            if (surface == null) { error = "No base surface."; return null; }

            var key = WholeBaseMemoKey(surface, maxEdge);
            if (_memo != null && _memoKey == key) return _memo;

            var mesh = surface.MeshNoCoarserThan(maxEdge);
            if (mesh == null || mesh.Faces.Count == 0) { error = "The base has no mesh faces."; return null; }

            // Only the largest connected piece is filled, so small detached islands of the base
            // never receive points.
            var faces = LargestConnectedRun(mesh);
            if (faces.Count == 0) { error = "The base has no usable mesh faces."; return null; }

            var cumulative = new double[faces.Count];
            double running = 0;
            for (var i = 0; i < faces.Count; i++)
            {
                running += FaceArea(mesh, faces[i]);
                cumulative[i] = running;
            }

            if (running <= 1e-12) { error = "The base has no measurable area."; return null; }

            var built = new MeshRegion(mesh, faces, cumulative, running);
            _memo = built;
            _memoKey = key;
            return built;
        }

        /// <summary>
        /// The largest set of faces connected to each other through shared edges.
        /// </summary>
        private static List<int> LargestConnectedRun(Mesh mesh)
        {
            var seen = new bool[mesh.Faces.Count];
            var best = new List<int>();
            // An empty barrier and a limit of the face count let each fill reach its whole piece
            // without leaking.
            var block = new HashSet<int>();

            for (var start = 0; start < mesh.Faces.Count; start++)
            {
                if (seen[start]) continue;

                // Faces already seen belong to an earlier piece, so each piece is filled once.
                var run = Fill(mesh, start, block, mesh.Faces.Count, out _);
                foreach (var index in run) seen[index] = true;
                // Strictly bigger: where two pieces are the same size the first found wins.
                if (run.Count > best.Count) best = run;
            }

            return best;
        }

        /// <summary>
        /// The region from faces the caller has already chosen on the base. The faces are
        /// mapped onto <c>MeshNoCoarserThan(maxEdge)</c>, since one source face can become
        /// several mesh faces there.
        /// </summary>
        public static MeshRegion CreateFromFaces(BaseSurface surface, double maxEdge, IReadOnlyCollection<int> sourceFaces, out string error)
        {
            error = null;
            if (surface == null) { error = "No base surface."; return null; }
            if (sourceFaces == null || sourceFaces.Count == 0) { error = "No faces were chosen."; return null; }

            var meshed = surface.MeshNoCoarserThan(maxEdge);
            if (meshed == null || meshed.Faces.Count == 0) { error = "The base has no mesh faces."; return null; }

            // A null map means this base cannot relate its source faces to mesh faces.
            var map = surface.MapFor(meshed);
            if (map == null) { error = "This object's faces cannot be followed through to its mesh, so a face region cannot be filled on it. Use a region curve, or fill the whole object."; return null; }

            var named = map.MeshFacesOf(sourceFaces);
            // An empty mapping usually means the face indices were chosen on an older build of the
            // object.
            if (named.Count == 0) { error = "Those faces are no longer part of this object — it has been rebuilt since they were chosen. Pick the region again."; return null; }

            var cumulative = new double[named.Count];
            double running = 0;
            for (var i = 0; i < named.Count; i++)
            {
                running += FaceArea(meshed, named[i]);
                cumulative[i] = running;
            }
            if (running <= 1e-12) { error = "Those faces have no measurable area."; return null; }

            // Face regions are not memoized, so they never replace the cached curve or whole-base
            // region.
            return new MeshRegion(meshed, named, cumulative, running);
        }

        /// <summary>What a whole-base region is built from, so the memo only holds while it does not change.</summary>
        private static string WholeBaseMemoKey(BaseSurface surface, double maxEdge)
        {
            // Vertex count, bounds and facing are keyed so an in-place rebuild or a moved base
            // breaks the memo even under the same id and serial.
            var box = surface.Mesh?.GetBoundingBox(true) ?? BoundingBox.Empty;
            return string.Format(CultureInfo.InvariantCulture,
                "whole|{0}|{1}|{2:F4}|{3}|{4:F4},{5:F4},{6:F4}|{7:F4},{8:F4},{9:F4}|{10}",
                surface.ObjectId, surface.SourceSerial, maxEdge, surface.Mesh?.Vertices.Count ?? 0,
                box.Min.X, box.Min.Y, box.Min.Z, box.Max.X, box.Max.Y, box.Max.Z, Facing(surface));
        }

        /// <summary>Which way the whole base mostly faces, and how far out it bulges from its centre, from a sample of its faces.</summary>
        private static string Facing(BaseSurface surface)
        {
            var mesh = surface?.Mesh;
            if (mesh == null || mesh.Faces.Count == 0) return "flat";

            var center = mesh.GetBoundingBox(true).Center;
            var direction = Vector3d.Zero;
            double topness = 0, weight = 0;
            // About 24 evenly strided faces; small meshes with fewer faces are read completely.
            var stride = Math.Max(1, mesh.Faces.Count / FacingSamples);

            for (var index = 0; index < mesh.Faces.Count; index += stride)
            {
                var f = mesh.Faces[index];
                var a = (Point3d)mesh.Vertices[f.A];
                var b = (Point3d)mesh.Vertices[f.B];
                var c = (Point3d)mesh.Vertices[f.C];
                // Unnormalized, so larger faces weigh more in both the direction and the bulge.
                var normal = Vector3d.CrossProduct(b - a, c - a);

                direction      += normal;
                topness        += normal * ((a + b + c) / 3.0 - center);
                weight         += normal.Length;
            }

            var axis = direction;
            if (!axis.Unitize()) axis = Vector3d.Zero;
            // Bulge is the area-weighted outward distance of face centres along their normals, in
            // model units.
            var raised = weight > 1e-12 ? topness / weight : 0;

            // Three decimals, so tiny sampling noise does not break the memo key.
            return string.Format(CultureInfo.InvariantCulture, "{0:F3},{1:F3},{2:F3}/{3:F3}", axis.X, axis.Y, axis.Z, raised);
        }

        /// <summary>What the region is built from, so the memo only holds while they do not change.</summary>
        private static string MemoKey(BaseSurface surface, Curve region, double maxEdge, Point3d seed)
        {
            var box = region.GetBoundingBox(true);
            var meshBox = surface.Mesh?.GetBoundingBox(true) ?? BoundingBox.Empty;

            return string.Format(CultureInfo.InvariantCulture,
                "{0}|{1}|{2:F4}|{3:F4}|{4:F4},{5:F4},{6:F4}|{7:F4},{8:F4},{9:F4}|{10}|{11}|{12:F4},{13:F4},{14:F4}|{15}|{16}|{17:F4},{18:F4},{19:F4}",
                surface.ObjectId, surface.SourceSerial, maxEdge, region.GetLength(),
                box.Min.X, box.Min.Y, box.Min.Z, box.Max.X, box.Max.Y, box.Max.Z,
                region.SpanCount, surface.Mesh?.Vertices.Count ?? 0,
                meshBox.Max.X - meshBox.Min.X, meshBox.Max.Y - meshBox.Min.Y, meshBox.Max.Z - meshBox.Min.Z,
                seed.IsValid ? $"{seed.X:F4},{seed.Y:F4},{seed.Z:F4}" : "auto", Facing(surface),
                meshBox.Min.X, meshBox.Min.Y, meshBox.Min.Z);
        }

        /// <summary>Whether the filled region's border is far longer than the curve — so the fill found its way out.</summary>
        private static bool Escaped(Mesh mesh, List<int> faces, Curve region)
        {
            if (region == null) return false;

            var span = region.GetLength();
            // A zero-length curve gives no scale to compare the border against, so nothing counts
            // as escaped.
            if (span <= 1e-09) return false;

            var inside = new HashSet<int>(faces);
            var topology = mesh.TopologyEdges;
            var cut = 0.0;

            for (var i = 0; i < topology.Count; i++)
            {
                var around = topology.GetConnectedFaces(i);
                if (around == null || around.Length == 0) continue;

                var held = 0;
                foreach (var face in around) if (inside.Contains(face)) held++;

                // An interior edge (all of them in) or an untouched edge (none) is not on the border.
                if (held == 0 || held == around.Length) continue;

                var edge = topology.EdgeLine(i);
                if (edge.IsValid) cut += edge.Length;
            }

            // Past several times the curve's own length — the region was drawn somewhere the
            // base does not close around it.
            return cut > span * PerimeterSlack;
        }

        /// <summary>
        /// Faces the curve passes through, sampled along it more densely than the mesh's own
        /// edge length.
        /// </summary>
        private static HashSet<int> BarrierFaces(Mesh mesh, Curve region)
        {
            var blocked = new HashSet<int>();
            var edge = BaseSurface.AverageEdgeLength(mesh);
            var length = region.GetLength();
            if (edge <= 1e-12 || length <= 1e-12) return blocked;

            // Denser than the mesh's own sampling: the curve can pass between two of its
            // vertices within one face.
            var steps = (int)Math.Ceiling(length / edge * BarrierSampleDensity);
            // At least 32 samples even on short curves, at most 200000 on long curves over fine
            // meshes.
            steps = Math.Max(32, Math.Min(200000, steps));

            var domain = region.Domain;
            // The end parameter is included, so an open curve's endpoints are both sampled.
            for (var i = 0; i <= steps; i++)
            {
                var point = region.PointAt(domain.ParameterAt(i / (double)steps));
                var closest = mesh.ClosestMeshPoint(point, 0);
                if (closest != null && closest.FaceIndex >= 0) blocked.Add(closest.FaceIndex);
            }

            return blocked;
        }

        /// <summary>The curve's own faces, widened by every face around each of their vertices.</summary>
        private static HashSet<int> WithVertexRing(Mesh mesh, HashSet<int> barrier)
        {
            var blocked = new HashSet<int>(barrier);
            var vertices = mesh.TopologyVertices;
            foreach (var index in barrier)
            {
                var face = mesh.Faces[index];
                var corners = face.IsQuad ? 4 : 3;
                for (var i = 0; i < corners; i++)
                {
                    // D is read only on quads, where corners is four.
                    var corner = i == 0 ? face.A : i == 1 ? face.B : i == 2 ? face.C : face.D;
                    // Topology vertices merge coincident mesh vertices, so faces across a seam in
                    // the vertex list are also blocked.
                    var vertex = vertices.TopologyVertexIndex(corner);
                    if (vertex < 0) continue;
                    foreach (var neighbour in vertices.ConnectedFaces(vertex)) blocked.Add(neighbour);
                }
            }

            return blocked;
        }

        /// <summary>
        /// The faces the region may be grown from, most convincing first: the seed, the
        /// curve's bounding-box centre, the centroid of its samples, then the samples
        /// themselves. A point whose face is blocked offers the free faces near it instead.
        /// </summary>
        private static IEnumerable<int> SeedCandidates(Mesh mesh, Curve region, HashSet<int> block, Point3d seed)
        {
            var tried = new HashSet<int>();

            var box = region.GetBoundingBox(true);
            var spanPoints = BaseSurface.SamplePoints(region, 32);

            var around = new List<Point3d>();
            if (seed.IsValid) around.Add(seed);
            // The box centre may fall outside a concave curve; later points cover that case.
            if (box.IsValid) around.Add(box.Center);

            if (spanPoints.Count > 0)
            {
                var centroid = Point3d.Origin;
                foreach (var point in spanPoints) centroid += point;
                around.Add(centroid / spanPoints.Count);
            }

            // Samples on the curve itself land on blocked faces, so they contribute only their
            // nearby free faces.
            around.AddRange(spanPoints);

            foreach (var point in around)
            {
                var near = mesh.ClosestMeshPoint(point, 0);
                var start = near?.FaceIndex ?? -1;
                if (start < 0) continue;

                if (!block.Contains(start))
                {
                    // Each face is offered once even when several points land on it.
                    if (tried.Add(start)) yield return start;
                    continue;
                }

                foreach (var neighbour in Ring(mesh, start))
                    if (!block.Contains(neighbour) && tried.Add(neighbour)) yield return neighbour;
            }
        }

        /// <summary>Faces within two steps of a face, nearest first.</summary>
        private static IEnumerable<int> Ring(Mesh mesh, int face)
        {
            foreach (var neighbour in mesh.Faces.AdjacentFaces(face))
            {
                yield return neighbour;
                // Two-step faces may repeat and may be blocked; the caller filters both.
                foreach (var further in mesh.Faces.AdjacentFaces(neighbour)) yield return further;
            }
        }

        /// <summary>
        /// Flood fill from a seed face through shared edges, stopping at the barrier. Reports
        /// a leak, and returns nothing, once more than <paramref name="limit"/> faces are reached.
        /// </summary>
        private static List<int> Fill(Mesh mesh, int seed, HashSet<int> barrier, int limit, out bool leaked)
        {
            leaked = false;
            var reached = new HashSet<int> { seed };
            var pending = new Stack<int>();
            pending.Push(seed);

            while (pending.Count > 0)
            {
                var current = pending.Pop();
                foreach (var neighbour in mesh.Faces.AdjacentFaces(current))
                {
                    // Add returns false on faces already reached, so each face is pushed once.
                    if (barrier.Contains(neighbour) || !reached.Add(neighbour)) continue;
                    // Stops the moment the count passes the limit, so a leak costs at most limit +
                    // 1 faces of work.
                    if (reached.Count > limit)
                    {
                        leaked = true;
                        return new List<int>();
                    }
                    pending.Push(neighbour);
                }
            }

            return reached.ToList();
        }

        private static double FaceArea(Mesh mesh, int index)
        {
            var face = mesh.Faces[index];
            var a = mesh.Vertices[face.A];
            var b = mesh.Vertices[face.B];
            var c = mesh.Vertices[face.C];
            var area = TriangleArea(a, b, c);
            // A quad is split along the diagonal A–C; TrySample splits it the same way, so the
            // area weights agree.
            if (face.IsQuad) area += TriangleArea(a, c, mesh.Vertices[face.D]);
            return area;
        }

        private static double TriangleArea(Point3f a, Point3f b, Point3f c)
        {
            var ab = new Vector3d(b.X - a.X, b.Y - a.Y, b.Z - a.Z);
            var ac = new Vector3d(c.X - a.X, c.Y - a.Y, c.Z - a.Z);
            return 0.5 * Vector3d.CrossProduct(ab, ac).Length;
        }

        /// <summary>A random point on the region, uniform by area, and the surface normal there.</summary>
        public bool TrySample(Random rng, out Point3d point, out Vector3d normal)
        {
            point = Point3d.Unset;
            normal = Vector3d.Unset;
            if (rng == null || _faces.Count == 0) return false;

            // NextDouble is below 1, so the target lies in [0, area) and the search ends on a
            // valid index.
            var target = rng.NextDouble() * _area;
            var low = 0;
            var high = _cumulativeArea.Length - 1;
            while (low < high)
            {
                var mid = (low + high) / 2;
                // Finds the first face whose running total reaches the target; a face twice as
                // large covers twice the interval.
                if (_cumulativeArea[mid] < target) low = mid + 1;
                else high = mid;
            }

            var index = _faces[low];
            var face = _mesh.Faces[index];
            var a = _mesh.Vertices[face.A];
            var b = _mesh.Vertices[face.B];
            var c = _mesh.Vertices[face.C];
            if (face.IsQuad)
            {
                var d = _mesh.Vertices[face.D];
                var first = TriangleArea(a, b, c);
                var second = TriangleArea(a, c, d);
                // Picks the second triangle with odds of its share of the quad's area.
                if (first + second > 1e-12 && rng.NextDouble() * (first + second) > first)
                {
                    b = c;
                    c = d;
                }
            }

            var u = rng.NextDouble();
            var v = rng.NextDouble();
            // Reflecting points past the diagonal keeps them inside triangle a, b, c without
            // rejecting any draw.
            if (u + v > 1.0)
            {
                u = 1.0 - u;
                v = 1.0 - v;
            }

            point = new Point3d(
                a.X + u * (b.X - a.X) + v * (c.X - a.X),
                a.Y + u * (b.Y - a.Y) + v * (c.Y - a.Y),
                a.Z + u * (b.Z - a.Z) + v * (c.Z - a.Z));

            var near = _mesh.ClosestMeshPoint(point, 0);
            // The normal comes from the nearest mesh point, so it can be smoothed by vertex
            // normals rather than flat per face.
            normal = near != null ? _mesh.NormalAt(near) : Vector3d.Unset;
            if (!normal.IsValid || normal.IsZero || !normal.Unitize())
            {
                normal = _mesh.FaceNormals.Count > index ? (Vector3d)_mesh.FaceNormals[index] : Vector3d.ZAxis;
                // With no usable normal at all the sample fails rather than returning a point with
                // no orientation.
                if (!normal.Unitize()) return false;
            }

            return true;
        }
    }
}
