using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Collections;
using Rhino.Geometry;
using Rhino.Geometry.Collections;

namespace CrowdControl.Arrangement
{
    /// A mesh's UV layout laid flat, together with the surface it came from, so that a
    /// point in the layout can be carried onto the surface and back again.
    public sealed class UvDrape
    {
        private readonly Mesh _flat;
        private readonly Mesh _surface;

        /// Recently built drapes, keyed by the mesh they were built from and its rotation.
        private static readonly List<(WeakReference<Mesh> uv, double rotation, UvDrape drape)> _cache = new List<(WeakReference<Mesh>, double, UvDrape)>();
        private static readonly object _cacheLock = new object();

        /// Below this stretch a rim clearance is used as it stands rather than scaled.
        private const double StretchFloor = 0.05;

        /// How many drapes the cache holds.
        private const int CacheSlots = 8;

        /// How far off the layout a point may land and still be mapped onto the surface.
        private readonly double _band;

        /// How far off the layout a point may be and still count as on it.
        private readonly double _inside;

        private UvDrape(Mesh flat, Mesh surface, double residual, double band, double inside, double surfaceArea, IReadOnlyList<Curve> boundary)
        {
            _flat = flat;
            _surface = surface;
            _band = band;
            _inside = inside;
            Residual = residual;
            SurfaceArea = surfaceArea;
            Boundary = boundary;

            // Warm the mesh's own search tree before anything uses it from two threads at
            // once. Rhino's closest-point query builds the tree the first time it is asked.
            _flat.ClosestMeshPoint(Point3d.Origin, 0);

            // The same for the surface's normals: filling them writes to the mesh, so it is
            // done once here rather than by concurrent point mappings.
            try
            {
                if (_surface.Normals.Count != _surface.Vertices.Count) { _surface.Normals.ComputeNormals(); }
                if (_surface.FaceNormals.Count != _surface.Faces.Count) { _surface.FaceNormals.ComputeFaceNormals(); }
            }
            catch { }
        }

        /// The layout, as a mesh in the XY plane.
        public Mesh Flat => _flat;

        /// How far the layout's edge lengths still differ from the surface's, as a share of
        /// their own length.
        public double Residual { get; }

        /// The seams in the layout, as curves in the same plane.
        public IReadOnlyList<Curve> Boundary { get; }

        /// The surface's own area.
        public double SurfaceArea { get; }

        /// Where a point of the layout is on the object.
        public bool TryOnSurface(Point3d flatPoint, out Point3d point) => TryPoint(flatPoint, out point, out _);

        /// The way back: where something on the object sits in the layout.
        public bool TryInLayout(Point3d point, out Point3d flatPoint)
        {
            // The point stays Unset if nothing on the surface is found.
            flatPoint = Point3d.Unset;
            var mp = _surface.ClosestMeshPoint(point, 0);
            if (mp == null) return false;

            // The surface mesh point's weights are applied to the layout's corners, which share
            // the surface's indices.
            var f = _surface.Faces[mp.FaceIndex];
            var c = new[] { f.A, f.B, f.C, f.D };
            double x = 0, y = 0;
            for (int i = 0; i < 4; i++)
            {
                var t = mp.T[i];
                // A zero weight is skipped, which also skips the unused fourth corner of a
                // triangle.
                if (t == 0) continue;
                var v = c[i];
                // Corners outside the layout's vertex range add nothing.
                if (v < 0 || v >= _flat.Vertices.Count) continue;
                var p = _flat.Vertices[v];
                x += t * p.X;
                y += t * p.Y;
            }
            flatPoint = new Point3d(x, y, 0);
            return flatPoint.IsValid;
        }

        /// Whether a point of the layout lies off it, or within the clearance of one of its
        /// seams.
        public bool NearRim(Point3d flatPoint, double clearance, double probe)
        {
            // A clearance of zero or less never counts as near.
            if (clearance <= 0) return false;
            // A point off the layout always counts as near the rim.
            if (!IsOnLayout(flatPoint)) return true;

            // Measured on the surface where the point can be carried there.
            if (TryOnSurface(flatPoint, out var on))
            {
                foreach (var edge in Boundary)
                {
                    if (edge == null || !edge.ClosestPoint(flatPoint, out var s)) continue;
                    // Each seam point is carried to the surface as well, so the distance is a true
                    // one.
                    if (TryOnSurface(edge.PointAt(s), out var here) && on.DistanceTo(here) < clearance) return true;
                }
                return false;
            }

            // Otherwise in the layout, with the clearance scaled by the local stretch.
            double ux = Stretch(flatPoint, Vector3d.XAxis, probe);
            double uy = Stretch(flatPoint, Vector3d.YAxis, probe);
            double stretch = Math.Max(ux, uy);
            // Where the stretch is tiny or unknown, dividing by it would blow up the clearance, so
            // the clearance is used as it stands.
            double scaled = stretch > StretchFloor ? clearance / stretch : clearance;

            foreach (var edge in Boundary)
            {
                if (edge == null || !edge.ClosestPoint(flatPoint, out var s)) continue;
                if (flatPoint.DistanceTo(edge.PointAt(s)) < scaled) return true;
            }
            return false;
        }

        /// The first fundamental form of the mapping at a point of the layout, measured by
        /// central differences over the surface.
        public bool TryMetric(Point3d flatPoint, double step, out double e, out double f, out double g)
        {
            e = f = g = 0;
            // A step this small would divide by almost nothing.
            if (step <= 1e-12) return false;

            var xl = flatPoint.X - step * 0.5; var xr = flatPoint.X + step * 0.5;
            var yd = flatPoint.Y - step * 0.5; var yu = flatPoint.Y + step * 0.5;
            if (!TryOnSurface(new Point3d(xl, flatPoint.Y, 0), out var left)
             || !TryOnSurface(new Point3d(xr, flatPoint.Y, 0), out var right)
             || !TryOnSurface(new Point3d(flatPoint.X, yd, 0), out var down)
             || !TryOnSurface(new Point3d(flatPoint.X, yu, 0), out var up)) return false;

            // The two samples lie a whole step apart, half a step each side of the point.
            var dPdX = (right - left) / step;
            var dPdY = (up - down) / step;
            e = dPdX * dPdX;
            f = dPdX * dPdY;
            g = dPdY * dPdY;
            // The result fails if either direction collapses on the surface.
            return e > 1e-12 && g > 1e-12;
        }

        /// How much longer a short step along the given direction is on the surface than in
        /// the layout.
        public double Stretch(Point3d flatPoint, Vector3d direction, double step)
        {
            // Returns 0 for a bad step, a zero direction or a sample that does not map. Callers
            // read 0 as no stretch.
            if (step <= 1e-12) return 0;
            if (!direction.Unitize()) return 0;

            var a = new Point3d(flatPoint.X - direction.X * step * 0.5, flatPoint.Y - direction.Y * step * 0.5, 0);
            var b = new Point3d(flatPoint.X + direction.X * step * 0.5, flatPoint.Y + direction.Y * step * 0.5, 0);
            if (!TryOnSurface(a, out var pa) || !TryOnSurface(b, out var pb)) return 0;
            return pa.DistanceTo(pb) / step;
        }

        public static UvDrape For(Mesh uvMesh, double rotation, out string error, Mesh whole = null)
        {
            error = null;

            // The cache is checked before the null test. Cached returns null for a null mesh, so
            // the error below is still set.
            var ready = Cached(uvMesh, rotation);
            if (ready != null) return ready;

            if (uvMesh == null) { error = "No UV layout to arrange in."; return null; }
            if (!SurfaceUV.HasUsableUVs(uvMesh))
            {
                error = "That base object has no UV layout to follow. Unwrap it, or apply a texture mapping, then try again.";
                return null;
            }

            // The surface is a copy, so computing normals here or in the constructor never writes
            // to the caller's mesh.
            var surface = uvMesh.DuplicateMesh();
            if (surface.Normals.Count != surface.Vertices.Count) surface.Normals.ComputeNormals();

            // Each vertex laid out at its texture coordinate, turned by the rotation.
            int n = surface.Vertices.Count;
            double c = Math.Cos(rotation), s = Math.Sin(rotation);
            // The layout is copied from the surface, so both meshes share vertex and face indices.
            // TryPoint and TryInLayout depend on that to carry weights from one mesh to the other.
            var flat = surface.DuplicateMesh();
            for (int i = 0; i < n; i++)
            {
                var p = uvMesh.TextureCoordinates[i];
                flat.Vertices.SetVertex(i, p.X * c + p.Y * s, -p.X * s + p.Y * c, 0);
            }

            // Scaled so the layout has the surface's area.
            double surfaceArea = Area(surface);
            double flatArea = Area(flat);
            // Lengths scale with the square root of area. For example, a surface area of 50
            // against a layout area of 2 gives a scale of 5.
            double scale = surfaceArea > 1e-12 && flatArea > 1e-12 ? Math.Sqrt(surfaceArea / flatArea) : 1;

            for (int i = 0; i < n; i++)
            {
                var at = flat.Vertices[i];
                flat.Vertices.SetVertex(i, at.X * scale, at.Y * scale, 0);
            }
            flat.Normals.Clear(); flat.FaceNormals.Clear();

            // Relaxed toward the surface's edge lengths.
            double residual = MakeTrue(flat, surface);

            // This shifts the layout so its lowest X and Y both sit at zero.
            double x0 = double.MaxValue, y0 = double.MaxValue;
            for (int i = 0; i < n; i++)
            {
                var p = flat.Vertices[i];
                if (p.X < x0) x0 = p.X;
                if (p.Y < y0) y0 = p.Y;
            }
            for (int i = 0; i < n; i++)
            {
                var p = flat.Vertices[i];
                flat.Vertices.SetVertex(i, p.X - x0, p.Y - y0, 0);
            }

            var box = flat.GetBoundingBox(true);
            if (!box.IsValid || box.Diagonal.Length <= 1e-9)
            {
                error = "That UV layout has no area to arrange in.";
                return null;
            }

            // A point may drift up to half an average edge off the layout, or 1e-4 of its diagonal
            // if that is larger, and still map onto the surface.
            double band = Math.Max(box.Diagonal.Length * 1e-4, BaseSurface.AverageEdgeLength(flat) * 0.5);
            // The tolerance for counting a point as on the layout is much tighter than the mapping
            // band.
            double inside = Math.Max(box.Diagonal.Length * 1e-6, RhinoMath.ZeroTolerance);

            var boundary = Outline(flat, surface, whole ?? surface);
            var drape = new UvDrape(flat, surface, residual, band, inside, surfaceArea, boundary);
            // The drape is cached under the caller's mesh, not under the copy made here.
            Remember(uvMesh, rotation, drape);
            return drape;
        }

        private static UvDrape Cached(Mesh uvMesh, double rotation)
        {
            if (uvMesh == null) return null;
            lock (_cacheLock)
            {
                // The walk goes from newest to oldest, so a match finds the latest drape. Entries
                // whose mesh has been collected are dropped along the way.
                for (int i = _cache.Count - 1; i >= 0; i--)
                {
                    var (weak, then, made) = _cache[i];
                    if (made == null || weak == null || !weak.TryGetTarget(out var mesh)) { _cache.RemoveAt(i); continue; }
                    // A drape matches only the same mesh instance at the same rotation, within
                    // 1e-12.
                    if (!ReferenceEquals(mesh, uvMesh) || Math.Abs(then - rotation) > 1e-12) continue;
                    return made;
                }
                return null;
            }
        }

        /// Throw away every cached drape, so the next one is built from what is there now.
        public static void Forget()
        {
            lock (_cacheLock)
            {
                _cache.Clear();
            }
        }

        private static void Remember(Mesh uvMesh, double rotation, UvDrape drape)
        {
            lock (_cacheLock)
            {
                // Beyond CacheSlots entries the oldest are dropped first.
                _cache.Add((new WeakReference<Mesh>(uvMesh), rotation, drape));
                while (_cache.Count > CacheSlots) _cache.RemoveAt(0);
            }
        }

        /// The runs of the layout's open edges that lie on an open edge or a crease of the
        /// object itself.
        private static IReadOnlyList<Curve> Outline(Mesh flat, Mesh surface, Mesh whole)
        {
            var outline = new List<Curve>();

            try
            {
                var welded = flat.DuplicateMesh();
                // Welding coincident layout vertices keeps open edges only where the layout is
                // truly cut.
                welded.Vertices.CombineIdentical(true, true);
                var strands = welded.GetNakedEdges();
                if (strands == null) return outline;

                var bounds = (whole ?? surface).DuplicateMesh();
                // A weld angle of pi merges all coincident vertices regardless of crease, so only
                // the object's real open edges stay naked.
                bounds.Weld(Math.PI);
                bounds.Compact();

                var ends = new List<Polyline>(bounds.GetNakedEdges() ?? Array.Empty<Polyline>());
                ends.AddRange(Creases(whole ?? surface));

                double tolerance = Math.Max(BaseSurface.AverageEdgeLength(surface), RhinoMath.ZeroTolerance);

                // Open loops with a bounding diagonal under 5% of the layout's diagonal are
                // skipped.
                double smallest = flat.GetBoundingBox(true).Diagonal.Length * PinholeShare;
                // With no open edges or creases on the object, no layout edge can lie on one, so
                // the result is empty.
                if (ends.Count == 0) return outline;

                foreach (var line in strands)
                {
                    if (line == null || line.Count < 2) continue;
                    var curve = line.ToPolylineCurve();
                    if (curve == null || curve.GetLength() <= RhinoMath.ZeroTolerance) continue;
                    if (curve.GetBoundingBox(true).Diagonal.Length < smallest) continue;

                    outline.AddRange(EndRuns(line, flat, surface, ends, tolerance, smallest));
                }
            }
            catch { }

            return outline;
        }

        /// The runs of one open loop of the layout whose points all lie on one of the ends.
        private static IEnumerable<Curve> EndRuns(Polyline line, Mesh flat, Mesh surface, IReadOnlyList<Polyline> fixes, double near, double smallest)
        {
            int n = line.Count;
            // A closed polyline repeats its first point at the end; it is dropped so the loop has
            // n distinct points.
            if (n > 2 && line[0].DistanceTo(line[n - 1]) <= RhinoMath.ZeroTolerance) n--;
            if (n < 2) yield break;

            var onEnd = new bool[n];
            bool any = false, all = true;
            for (int i = 0; i < n; i++)
            {
                onEnd[i] = OnEnd(line[i], flat, surface, fixes, near);
                if (onEnd[i]) any = true; else all = false;
            }
            if (!any) yield break;            // carries on without stopping anywhere: an internal crease
            if (all)
            {
                var loop = line.ToPolylineCurve();
                if (loop != null && loop.GetLength() > RhinoMath.ZeroTolerance) yield return loop;
                yield break;
            }

            // Starts where a run of end points begins, so each run comes out whole, and keeps
            // only runs at least the smallest length.
            int start = 0;
            while (start < n && !(onEnd[start] && !onEnd[(start - 1 + n) % n])) start++;
            // Reached only if no such start exists, which the any/all checks above already rule
            // out.
            if (start >= n) yield break;      // no end to start the walk from

            var end = new List<Point3d>();
            for (int k = 0; k < n; k++)
            {
                int i = (start + k) % n;
                if (onEnd[i]) end.Add(line[i]);
                else
                {
                    if (end.Count >= 2)
                    {
                        var run = new Polyline(end).ToPolylineCurve();
                        if (run != null && run.GetLength() >= smallest) yield return run;
                    }
                    end.Clear();
                }
            }
            // The last run is finished here, since the walk ends without hitting a point off the
            // ends.
            if (end.Count >= 2)
            {
                var tail = new Polyline(end).ToPolylineCurve();
                if (tail != null && tail.GetLength() >= smallest) yield return tail;
            }
        }

        private static bool OnEnd(Point3d at, Mesh flat, Mesh surface, IReadOnlyList<Polyline> ends, double near)
        {
            // A layout point is carried to the surface through the mesh point it lands on, then
            // tested against the object's edges in 3D.
            var mp = flat.ClosestMeshPoint(new Point3d(at.X, at.Y, 0), 0);
            if (mp == null) return false;
            var onBase = surface.PointAt(mp);
            foreach (var end in ends)
            {
                if (end == null || end.Count < 2) continue;
                if (end.ClosestPoint(onBase).DistanceTo(onBase) <= near) return true;
            }
            return false;
        }

        /// How many creases one body may have before none of them are reported.
        private const int MostCreases = 5000;

        private const double PinholeShare = 0.05;

        /// The bend between two faces at which their shared edge counts as a crease.
        private const double CreaseAngle = 60 * Math.PI / 180;

        /// How many relaxation sweeps the layout gets at most.
        private const int TrueSweeps = 400;

        /// How much edge work the relaxation may spend in all.
        private const int TrueBudget = 8400000;

        /// How many relaxation sweeps the layout gets at least.
        private const int TrueLeastSweeps = 60;

        /// How far each sweep moves a point toward where its edges want it.
        private const double TrueRate = 0.5;

        /// The edges of the mesh where its two faces bend by more than the crease angle.
        private static IEnumerable<Polyline> Creases(Mesh mesh)
        {
            var found = new List<Polyline>();
            if (mesh == null) return found;

            try
            {
                var welded = mesh.DuplicateMesh();
                welded.Vertices.CombineIdentical(true, true);
                // Normals are unified first so that facing alone does not make flat neighbours
                // look like a crease.
                welded.UnifyNormals();
                welded.FaceNormals.ComputeFaceNormals();

                var edges = welded.TopologyEdges;
                double cos = Math.Cos(CreaseAngle);
                for (int e = 0; e < edges.Count && found.Count < MostCreases; e++)
                {
                    var faces = edges.GetConnectedFaces(e);
                    if (faces == null || faces.Length != 2) continue;

                    var a = welded.FaceNormals[faces[0]];
                    var b = welded.FaceNormals[faces[1]];
                    if (!a.IsValid || !b.IsValid || a.IsZero || b.IsZero) continue;
                    // A dot product above cos(60°) means the faces bend by less than the crease
                    // angle.
                    if (a * b > cos) continue;

                    var line = edges.EdgeLine(e);
                    if (line.Length <= RhinoMath.ZeroTolerance) continue;
                    found.Add(new Polyline(new[] { line.From, line.To }));
                }
                // Past MostCreases the body is treated as too finely creased, and none are
                // reported rather than a partial set.
                if (found.Count >= MostCreases) found.Clear();
            }
            catch
            {
                found.Clear();
            }

            return found;
        }

        private static double Area(Mesh mesh)
        {
            // An area that cannot be computed counts as zero, which makes For skip scaling.
            try { return AreaMassProperties.Compute(mesh)?.Area ?? 0; }
            catch { return 0; }
        }

        /// Relaxes the layout so its edges approach the lengths they have on the surface,
        /// never folding a face over. Returns the remaining length mismatch.
        private static double MakeTrue(Mesh flat, Mesh surface)
        {
            int count = flat.Vertices.Count;
            // Relaxation needs the layout and surface to match vertex for vertex.
            if (count < 3 || surface.Vertices.Count != count) return 0;

            double surfaceSize = surface.GetBoundingBox(true).Diagonal.Length;
            double flatSize = flat.GetBoundingBox(true).Diagonal.Length;
            if (surfaceSize <= 1e-12 || flatSize <= 1e-12) return 0;
            double surfaceStep = surfaceSize * 1e-5;
            double flatStep = flatSize * 1e-5;

            // Vertices that share a place both on the surface and in the layout move as one.
            var first = new List<int>();
            var owner = new int[count];
            var keys = new Dictionary<(long, long, long, long, long), int>(count);
            for (int i = 0; i < count; i++)
            {
                var s = surface.Vertices[i];
                var f = flat.Vertices[i];
                // Positions are rounded to 1e-5 of each mesh's diagonal. Vertices split only by a
                // UV seam get different layout keys, so they stay separate.
                var key = ((long)Math.Round(s.X / surfaceStep), (long)Math.Round(s.Y / surfaceStep), (long)Math.Round(s.Z / surfaceStep),
                           (long)Math.Round(f.X / flatStep), (long)Math.Round(f.Y / flatStep));
                if (!keys.TryGetValue(key, out var id))
                {
                    keys[key] = id = first.Count;
                    first.Add(i);
                }
                owner[i] = id;
            }

            int points = first.Count;
            var at = new Point2d[points];
            for (int k = 0; k < points; k++)
            {
                var p = flat.Vertices[first[k]];
                at[k] = new Point2d(p.X, p.Y);
            }

            var pairs = new HashSet<(int, int)>();
            var edges = new List<(int, int, double)>();
            void Span(int va, int vb)
            {
                int from = owner[va], to = owner[vb];
                if (from == to) return;
                var pair = from < to ? (from, to) : (to, from);
                // Each pair of points gets one edge, however many faces share it.
                if (!pairs.Add(pair)) return;
                var p = new Point3d(surface.Vertices[first[pair.Item1]]);
                var q = new Point3d(surface.Vertices[first[pair.Item2]]);
                double length = p.DistanceTo(q);
                // Each target length is the surface distance, not the layout distance.
                if (length > 1e-12) edges.Add((pair.Item1, pair.Item2, length));
            }

            // Quads also tie both diagonals, so their shape is held and not just their sides.
            for (int k = 0; k < flat.Faces.Count; k++)
            {
                var face = flat.Faces[k];
                Span(face.A, face.B);
                Span(face.B, face.C);
                if (face.IsQuad)
                {
                    Span(face.C, face.D);
                    Span(face.D, face.A);
                    Span(face.A, face.C);
                    Span(face.B, face.D);
                }
                else
                {
                    Span(face.C, face.A);
                }
            }
            if (edges.Count == 0) return 0;

            var around = new List<int>[points];
            for (int k = 0; k < points; k++) around[k] = new List<int>(4);
            for (int k = 0; k < flat.Faces.Count; k++)
            {
                var face = flat.Faces[k];
                Attach(around, owner[face.A], k);
                Attach(around, owner[face.B], k);
                Attach(around, owner[face.C], k);
                if (face.IsQuad) Attach(around, owner[face.D], k);
            }

            double before = Mismatch(edges, at);
            double sense = Sense(flat, owner, at);
            var push = new Vector2d[points];
            var pulls = new int[points];

            // Sweeps are budgeted by edge count and bounded between 60 and 400. For example,
            // 21,000 edges give 400 sweeps, and 140,000 edges give the floor of 60.
            int sweeps = Math.Max(TrueLeastSweeps, Math.Min(TrueSweeps, TrueBudget / Math.Max(1, edges.Count)));
            for (int sweep = 0; sweep < sweeps; sweep++)
            {
                // Pushes are gathered from the positions at the start of the sweep, then applied
                // together.
                Array.Clear(push, 0, points);
                Array.Clear(pulls, 0, points);
                foreach (var (a, b, length) in edges)
                {
                    var d = at[b] - at[a];
                    double now = d.Length;
                    if (now < 1e-12) continue;
                    var unit = d / now;
                    // Each end takes half of the length error, so the two moves together close the
                    // whole gap.
                    double half = (length - now) * 0.5;
                    push[a] -= unit * half;
                    pulls[a]++;
                    push[b] += unit * half;
                    pulls[b]++;
                }
                for (int k = 0; k < points; k++)
                {
                    if (pulls[k] == 0) continue;
                    var was = at[k];
                    // The push is averaged over the point's edges and damped by TrueRate.
                    at[k] = was + push[k] * (TrueRate / pulls[k]);
                    // A move that would flip or flatten any face around the point is undone. This
                    // keeps the layout free of folds.
                    if (!Sound(flat, around[k], owner, at, sense)) at[k] = was;
                }
            }

            double after = Mismatch(edges, at);
            // If relaxation did not help, the scaled layout is kept and its original mismatch
            // returned.
            if (!(after < before)) return before;

            for (int i = 0; i < count; i++)
            {
                var p = at[owner[i]];
                flat.Vertices.SetVertex(i, p.X, p.Y, 0);
            }
            return after;
        }

        private static void Attach(List<int>[] around, int point, int face)
        {
            var faces = around[point];
            // A face is skipped if it was just added, which happens when two of its corners share
            // one point.
            if (faces.Count == 0 || faces[faces.Count - 1] != face) faces.Add(face);
        }

        /// Whether none of the faces has turned over.
        private static bool Sound(Mesh flat, List<int> faces, int[] owner, Point2d[] at, double sense)
        {
            foreach (var index in faces)
            {
                var face = flat.Faces[index];
                var a = at[owner[face.A]];
                var b = at[owner[face.B]];
                var c = at[owner[face.C]];
                // A zero turn counts as failure, so a face collapsing to a line is rejected as
                // well.
                if (Turn(a, b, c) * sense <= 0) return false;
                // A quad is checked as triangles ABC and ACD, the same split Corner uses.
                if (face.IsQuad && Turn(a, c, at[owner[face.D]]) * sense <= 0) return false;
            }
            return true;
        }

        /// The winding most of the layout's faces have: 1 counter-clockwise, -1 clockwise.
        private static double Sense(Mesh flat, int[] owner, Point2d[] at)
        {
            int left = 0, right = 0;
            for (int k = 0; k < flat.Faces.Count; k++)
            {
                var face = flat.Faces[k];
                double turn = Turn(at[owner[face.A]], at[owner[face.B]], at[owner[face.C]]);
                if (turn > 0) left++;
                else if (turn < 0) right++;
            }
            // A tie counts as counter-clockwise.
            return right <= left ? 1 : -1;
        }

        private static double Turn(Point2d a, Point2d b, Point2d c) =>
            (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);

        /// The root mean square of each edge's relative length error.
        private static double Mismatch(List<(int, int, double)> edges, Point2d[] at)
        {
            double sum = 0;
            foreach (var (a, b, length) in edges)
            {
                // For example, an edge 1.2 long in the layout against 1.0 on the surface
                // contributes an error of 0.2.
                double off = (at[b] - at[a]).Length / length - 1;
                sum += off * off;
            }
            return Math.Sqrt(sum / edges.Count);
        }

        /// Whether a point lies on the layout, within its tolerance.
        public bool IsOnLayout(Point3d flatPoint)
        {
            var at = new Point3d(flatPoint.X, flatPoint.Y, 0);
            var mp = _flat.ClosestMeshPoint(at, 0);
            return mp != null && mp.Point.DistanceTo(at) <= _inside;
        }

        /// A plane on the surface under a layout point: its X along the layout's X, its Z the
        /// surface normal, sunk by the depth and turned by the spin about its normal.
        public bool TryFrame(Point3d flatPoint, double depth, double spin, out Plane frame)
        {
            frame = Plane.Unset;
            if (!TryPoint(flatPoint, out var origin, out var normal)) return false;

            double step = Math.Max(_band, 1e-6);
            // The neighbour is one band away in layout X. If it falls off the layout, the one
            // behind is used and mirrored through the origin.
            var ahead = new Point3d(flatPoint.X + step, flatPoint.Y, 0);
            if (!TryPoint(ahead, out var next, out _))
            {
                ahead = new Point3d(flatPoint.X - step, flatPoint.Y, 0);
                if (!TryPoint(ahead, out next, out _)) return false;
                next = origin + (origin - next);
            }

            var x = next - origin;
            // Projected into the tangent plane, so X is square to the normal.
            x -= normal * (x * normal);
            if (!x.Unitize())
            {
                // If the layout direction vanishes on the surface, X falls back to an axis square
                // to the normal, first via world Z and then world X.
                x = Vector3d.CrossProduct(normal, Vector3d.ZAxis);
                if (!x.Unitize())
                {
                    x = Vector3d.CrossProduct(normal, Vector3d.XAxis);
                    if (!x.Unitize()) return false;
                }
            }

            var y = Vector3d.CrossProduct(normal, x);
            if (!y.Unitize()) return false;

            // Depth sinks the origin against the normal, so a positive depth goes into the
            // surface.
            frame = new Plane(origin - normal * depth, x, y);
            if (!frame.IsValid) return false;
            if (Math.Abs(spin) > 1e-12) frame.Rotate(spin, frame.ZAxis, frame.Origin);
            return true;
        }

        /// Where a point of the layout is on the object, and the surface normal there.
        private bool TryPoint(Point3d flatPoint, out Point3d point, out Vector3d normal)
        {
            point = Point3d.Unset;
            normal = Vector3d.Unset;

            var at = new Point3d(flatPoint.X, flatPoint.Y, 0);
            var mp = _flat.ClosestMeshPoint(at, 0);
            // Points farther than the band from the layout do not map.
            if (mp == null || mp.Point.DistanceTo(at) > _band) return false;

            if (!Corner(_surface.Faces[mp.FaceIndex], mp, out var ia, out var ib, out var ic, out var u, out var v, out var w)) return false;

            int count = _surface.Vertices.Count;
            if (ia < 0 || ib < 0 || ic < 0 || ia >= count || ib >= count || ic >= count) return false;

            var pa = new Point3d(_surface.Vertices[ia]);
            var pb = new Point3d(_surface.Vertices[ib]);
            var pc = new Point3d(_surface.Vertices[ic]);
            var n = Vector3d.Zero;

            if (_surface.Normals.Count == count)
            {
                var na = new Vector3d(_surface.Normals[ia]);
                var nb = new Vector3d(_surface.Normals[ib]);
                var nc = new Vector3d(_surface.Normals[ic]);
                n = u * na + v * nb + w * nc;
                // With vertex normals present, the point follows a curved patch through the
                // corners rather than the flat triangle.
                point = CurvedTriangle.Point(pa, pb, pc, na, nb, nc, u, v, w);
            }
            else
            {
                point = new Point3d(u * pa.X + v * pb.X + w * pc.X, u * pa.Y + v * pb.Y + w * pc.Y, u * pa.Z + v * pb.Z + w * pc.Z);
            }
            if (!point.IsValid) return false;

            if (!n.Unitize())
            {
                // If the blended normal vanishes, the face normal is used, then world Z.
                n = _surface.FaceNormals.Count > mp.FaceIndex ? (Vector3d)_surface.FaceNormals[mp.FaceIndex] : Vector3d.ZAxis;
                if (!n.Unitize()) n = Vector3d.ZAxis;
            }
            normal = n;
            return true;
        }

        /// The triangle of a face a mesh point falls in, and its barycentric weights there.
        private static bool Corner(MeshFace face, MeshPoint hit, out int ia, out int ib, out int ic, out double u, out double v, out double w)
        {
            double ta = hit.T[0], tb = hit.T[1], tc = hit.T[2], td = hit.T[3];
            if (!face.IsQuad)
            {
                ia = face.A; ib = face.B; ic = face.C;
                u = ta; v = tb; w = tc;
                return Sane(ref u, ref v, ref w);
            }

            // A quad's weights are folded onto one of its two triangles, ABC or ACD. For example,
            // T = (0.1, 0.4, 0.3, 0.2) gives s = 0.7 and t = 0.5, so it takes triangle ABC with
            // weights 0.3, 0.2 and 0.5.
            double s = tb + tc;
            double t = tc + td;
            if (s >= t)
            {
                ia = face.A; ib = face.B; ic = face.C;
                u = 1 - s; v = s - t; w = t;
            }
            else
            {
                ia = face.A; ib = face.C; ic = face.D;
                u = 1 - t; v = s; w = t - s;
            }
            return Sane(ref u, ref v, ref w);
        }

        /// Clamps weights to be non-negative and makes them sum to one.
        private static bool Sane(ref double u, ref double v, ref double w)
        {
            if (u < 0) u = 0;
            if (v < 0) v = 0;
            if (w < 0) w = 0;
            double sum = u + v + w;
            // All-zero weights cannot be normalised, so the point is rejected.
            if (sum <= 1e-12) return false;
            u /= sum;
            v /= sum;
            w /= sum;
            return true;
        }
    }
}
