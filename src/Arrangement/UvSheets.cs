using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace CrowdControl.Arrangement
{
    /// A mesh's UV layout split into its islands, one mesh per sheet, so that each sheet can be
    /// draped on its own and no two charts of the layout overlap in one drape.
    internal static class UvSheets
    {
        /// Recently split guides, newest last, with the sheets they gave. The same guide instance
        /// must give the same sheet instances, because drapes are cached by mesh instance.
        private static readonly List<(WeakReference<Mesh> guide, IReadOnlyList<Mesh> sheets)> _cache = new List<(WeakReference<Mesh>, IReadOnlyList<Mesh>)>();
        private static readonly object _cacheLock = new object();

        /// How many split guides the cache holds.
        private const int CacheSlots = 8;

        /// Corners closer than this share of the guide's size count as one position.
        private const double PositionTolerance = 1e-6;

        /// Texture coordinates closer than this count as one.
        private const double UvTolerance = 1e-6;

        /// The sheets of the guide, in the order of their lowest face index; empty, never null,
        /// when the guide is missing or carries no usable layout. The guide is not changed.
        public static IReadOnlyList<Mesh> Split(Mesh guide)
        {
            if (guide == null || !SurfaceUV.HasUsableUVs(guide)) return Array.Empty<Mesh>();
            lock (_cacheLock)
            {
                for (int i = _cache.Count - 1; i >= 0; i--)
                {
                    if (!_cache[i].guide.TryGetTarget(out var known)) { _cache.RemoveAt(i); continue; }
                    if (ReferenceEquals(known, guide)) return _cache[i].sheets;
                }
            }

            var sheets = Build(guide);
            lock (_cacheLock)
            {
                _cache.Add((new WeakReference<Mesh>(guide), sheets));
                while (_cache.Count > CacheSlots) _cache.RemoveAt(0);
            }
            return sheets;
        }

        /// Throw away every cached split, so the next one is made from what is there now.
        public static void Forget()
        {
            lock (_cacheLock)
            {
                _cache.Clear();
            }
        }

        private static IReadOnlyList<Mesh> Build(Mesh guide)
        {
            int vertexCount = guide.Vertices.Count;
            var root = new int[vertexCount];
            for (int i = 0; i < vertexCount; i++) root[i] = i;

            // Corners at one position with one texture coordinate are one corner, as in render
            // meshes appended unwelded; one position with two coordinates is a seam and stays cut.
            var box = guide.GetBoundingBox(false);
            double cell = Math.Max(box.IsValid ? box.Diagonal.Length * PositionTolerance : 0.0, 1e-12);
            var buckets = new Dictionary<(long, long, long), List<int>>();
            for (int i = 0; i < vertexCount; i++)
            {
                Point3d p = guide.Vertices[i];
                var key = ((long)Math.Floor(p.X / cell), (long)Math.Floor(p.Y / cell), (long)Math.Floor(p.Z / cell));
                for (long dx = -1; dx <= 1; dx++)
                    for (long dy = -1; dy <= 1; dy++)
                        for (long dz = -1; dz <= 1; dz++)
                        {
                            if (!buckets.TryGetValue((key.Item1 + dx, key.Item2 + dy, key.Item3 + dz), out var near)) continue;
                            foreach (int j in near)
                            {
                                var a = guide.TextureCoordinates[i];
                                var b = guide.TextureCoordinates[j];
                                if (p.DistanceTo(guide.Vertices[j]) <= cell
                                    && Math.Abs(a.X - b.X) <= UvTolerance && Math.Abs(a.Y - b.Y) <= UvTolerance)
                                    Join(root, i, j);
                            }
                        }
                if (!buckets.TryGetValue(key, out var list)) buckets[key] = list = new List<int>();
                list.Add(i);
            }

            // Faces that share a corner are one sheet.
            var usable = new List<int>();
            for (int f = 0; f < guide.Faces.Count; f++)
            {
                var face = guide.Faces[f];
                if (!Valid(face.A, vertexCount) || !Valid(face.B, vertexCount) || !Valid(face.C, vertexCount) || !Valid(face.D, vertexCount)) continue;
                Join(root, face.A, face.B);
                Join(root, face.A, face.C);
                Join(root, face.A, face.D);
                usable.Add(f);
            }

            // Sheets are numbered by their lowest face, as the faces come.
            var order = new Dictionary<int, List<int>>();
            var groups = new List<List<int>>();
            foreach (int f in usable)
            {
                int r = Find(root, guide.Faces[f].A);
                if (!order.TryGetValue(r, out var group)) { order[r] = group = new List<int>(); groups.Add(group); }
                group.Add(f);
            }

            bool normals = guide.Normals.Count == vertexCount;
            var sheets = new List<Mesh>();
            foreach (var group in groups)
            {
                var sheet = new Mesh();
                var index = new Dictionary<int, int>();
                int Corner(int v)
                {
                    if (index.TryGetValue(v, out int n)) return n;
                    n = sheet.Vertices.Add(guide.Vertices[v]);
                    sheet.TextureCoordinates.Add(guide.TextureCoordinates[v]);
                    if (normals) sheet.Normals.Add(guide.Normals[v]);
                    index[v] = n;
                    return n;
                }
                foreach (int f in group)
                {
                    var face = guide.Faces[f];
                    if (face.IsQuad) sheet.Faces.AddFace(Corner(face.A), Corner(face.B), Corner(face.C), Corner(face.D));
                    else sheet.Faces.AddFace(Corner(face.A), Corner(face.B), Corner(face.C));
                }
                // A sheet whose layout is collapsed could not be draped.
                if (SurfaceUV.HasUsableUVs(sheet)) sheets.Add(sheet);
            }
            return sheets;
        }

        private static bool Valid(int vertex, int count) => vertex >= 0 && vertex < count;

        private static int Find(int[] root, int i)
        {
            while (root[i] != i) i = root[i] = root[root[i]];
            return i;
        }

        private static void Join(int[] root, int a, int b)
        {
            a = Find(root, a);
            b = Find(root, b);
            // The lower index stays the root, so the grouping does not depend on the join order.
            if (a < b) root[b] = a; else root[a] = b;
        }
    }
}
