using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Geometry.Collections;
using Rhino.Geometry.Intersect;

namespace CrowdControl.Arrangement
{
    // A base object, meshed for arranging onto, with the geometry it
    // was taken from kept for exact work.
    public sealed class BaseSurface
    {
        private const double NearFactor = 0.5;

        public Guid ObjectId { get; }

        // The runtime serial of the object this was taken from.  It
        // changes when the object is rebuilt, so a mesh whose serial no
        // longer matches shows a shape the object no longer has.
        public uint SourceSerial { get; private set; }

        // True while this still stands for the object it was taken
        // from: the id and the runtime serial both match, so the
        // mesh is of the shape the object still has.
        public bool Describes(RhinoObject obj)
        {
            return obj != null
                && obj.Id == ObjectId
                && obj.RuntimeSerialNumber == SourceSerial;
        }

        // The coarse mesh taken from the object.
        public Mesh Mesh { get; }

        private readonly GeometryBase _source;
        private Mesh _fine;
        private Mesh _uv;
        private Brep _exact;
        private bool _exactAsked;

        // The edge length the fine mesh was made for.
        private double _fineEdge = double.MaxValue;

        // Each mesh carries a map back to the source face each of its
        // faces came from.  Null when the map is unknown.
        private FaceMap _coarseMap;
        private FaceMap _fineMap;

        // The most faces a brep is meshed into, however fine the edge asked for.
        private const int MaxRefinedFaces = 250_000;

        // The most faces a SubD is meshed into when it has no mesh of its own.
        private const int SubDFaceBudget = 200_000;

        // Average length of up to about 500 evenly picked topology edges,
        // 0 when the mesh has none.
        public static double AverageEdgeLength(Mesh mesh)
        {
            var edges = mesh?.TopologyEdges;
            int count = edges?.Count ?? 0;
            if (count == 0) return 0;
            int stride = Math.Max(1, count / 500);
            double sum = 0; int n = 0;
            for (int i = 0; i < count; i += stride)
            {
                var line = edges.EdgeLine(i);
                if (!line.IsValid) continue;
                sum += line.Length; n++;
            }
            return n > 0 ? sum / n : 0;
        }

        // The mesh refined to no coarser than the given edge.  The fine
        // mesh is kept and handed out again while the edge asked for is
        // no finer than the one it was made for.
        //
        // What "refined" means by source:
        //   - SubD: subdivided at levels 3 to 5 until the average edge
        //     is short enough; otherwise its brep is meshed as well and
        //     the finer of the two is used.
        //   - Brep, Extrusion, Surface: meshed as a brep with the edge
        //     as its maximum edge length.
        public Mesh MeshNoCoarserThan(double maxEdge)
        {
            // A zero or negative edge asks for no refinement, and without a coarse mesh there is
            // nothing to refine, so the coarse mesh is returned as is.
            if (maxEdge <= 1e-9 || Mesh is null) return Mesh;
            // Coarse mesh already fine enough.
            if (AverageEdgeLength(Mesh) <= maxEdge) return Mesh;
            // The kept fine mesh was made for an edge no longer than the one asked for now, so it
            // is at least as fine; asking for 2 after 1 reuses it, asking for 0.5 after 1
            // remeshes.
            if (_fine is not null && _fineEdge <= maxEdge) return _fine;

            var fine = Remesh(_source, maxEdge, out FaceMap fineMap);
            // A source that cannot be meshed again leaves the coarse mesh in use, so callers
            // always get a mesh when one exists.
            if (fine is null || fine.Faces.Count == 0) return Mesh;

            fine.Normals.ComputeNormals();
            fine.FaceNormals.ComputeFaceNormals();
            int before = fine.Faces.Count;
            fine.Compact();
            // Compacting renumbers faces once any are dropped, so a map built before it would
            // point at the wrong source faces.
            if (fine.Faces.Count != before) fineMap = null;

            _fine = fine;
            _fineMap = fineMap;
            _fineEdge = maxEdge;
            return _fine;
        }

        private BaseSurface(Guid objectId, Mesh mesh, GeometryBase source)
        {
            ObjectId = objectId;
            Mesh = mesh;
            _source = source;
        }

        // The map for a mesh this surface handed out, or null for one it did
        // not.  Identity is the whole test: coarse and fine are the only
        // meshes the surface ever hands out, and anything else may be edited
        // between the two, which would invalidate the map silently.
        public FaceMap MapFor(Mesh mesh)
        {
            if (mesh is null) return null;
            if (ReferenceEquals(mesh, Mesh)) return _coarseMap;
            if (ReferenceEquals(mesh, _fine)) return _fineMap;
            return null;
        }

        // How many discrete faces the source has, that its map is built over.
        public int SourceFaceCount
        {
            get
            {
                switch (_source)
                {
                    case Brep brep: return brep.Faces.Count;
                    case SubD subd: return subd.Faces.Count;
                    case Mesh mesh: return mesh.Faces.Count;
                    // An extrusion is converted to a brep on every read, so its face count is only
                    // as stable as that conversion.
                    case Extrusion ext: { var b = ext.ToBrep(); return b?.Faces.Count ?? 0; }
                    case Surface _: return 1;
                    default: return 0;
                }
            }
        }

        // The geometry this was taken from, as a brep.  Null for a mesh,
        // or when the source could not be turned into one.
        public Brep Exact
        {
            get
            {
                // The flag, not the field, records that conversion was tried, so a source that
                // fails to convert is not converted again on every read.
                if (_exactAsked) return _exact;
                _exactAsked = true;
                try
                {
                    switch (_source)
                    {
                        case Brep b: _exact = b; break;
                        // Kinky faces are split so the brep faces match those a render mesh of the
                        // extrusion would be built over.
                        case Extrusion e: _exact = e.ToBrep(splitKinkyFaces: true); break;
                        case Surface s: _exact = Brep.CreateFromSurface(s); break;
                        case SubD d: _exact = d.ToBrep(SubDToBrepOptions.Default); break;
                    }
                }
                catch { _exact = null; }
                return _exact;
            }
        }

        // The mesh used for texture coordinates, looked up from the live
        // object once and kept until forgotten.
        public Mesh UvMesh(RhinoDoc doc)
        {
            if (_uv is not null) return _uv;
            // A base made from a region has no live object, so there is nothing to look up.
            if (ObjectId == Guid.Empty) return null;
            var obj = doc?.Objects.FindId(ObjectId);
            if (obj is null) return null;
            _uv = SurfaceUV.MeshFor(obj, doc);
            return _uv;
        }

        public void ForgetUvMesh()
        {
            _uv = null;
        }

        // From a live object: its render meshes, or a mesh made from its
        // geometry when it has none yet.
        public static BaseSurface FromObject(RhinoObject obj)
        {
            if (obj is null) return null;

            // The parts the shape came in.  The map is built from where
            // these joins are, so the mesh is appended without welding.
            var joined = new Mesh();
            var partFaces = new List<int>();
            try
            {
                var meshes = obj.GetMeshes(MeshType.Render);
                if (meshes is not null)
                {
                    foreach (var mesh in meshes)
                    {
                        if (mesh is null) continue;
                        partFaces.Add(mesh.Faces.Count);
                        joined.Append(mesh);
                    }
                }

                // An object has no render mesh until something is asked
                // for it.  Meshed here only when there is nothing else.
                if (joined.Faces.Count == 0)
                {
                    // Part sizes from an empty render set would not describe the fallback mesh, so
                    // they are cleared and the brep-based map is then refused.
                    partFaces.Clear();
                    var made = MeshGeometry(obj.Geometry);
                    if (made is null) return null;
                    joined.Append(made);
                }
            }
            catch
            {
                return null;
            }

            if (joined.Faces.Count == 0) return null;

            joined.Normals.ComputeNormals();
            joined.FaceNormals.ComputeFaceNormals();

            // The map is traced before compacting because the part sizes describe the mesh exactly
            // as appended.
            var traced = Traced(obj.Geometry, joined, partFaces);

            // Compacting renumbers every face, so the map is kept only
            // if it still describes the mesh it is attached to.
            int before = joined.Faces.Count;
            joined.Compact();
            if (joined.Faces.Count != before) traced = null;

            // The geometry itself, not the tessellation it came through,
            // duplicated so it does not depend on the live object.
            return new BaseSurface(obj.Id, joined, obj.Geometry?.Duplicate())
                { _coarseMap = traced, SourceSerial = obj.RuntimeSerialNumber };
        }

        // The planar surface a closed curve bounds, meshed to use as a base.
        public static BaseSurface FromRegion(Curve region, double tolerance)
        {
            if (region is null || !region.IsClosed) return null;
            try
            {
                // A tolerance of zero or less falls back to 0.001 so a planar brep can still be
                // made; only the first brep is used when the curve yields several.
                var breps = Brep.CreatePlanarBreps(region, tolerance > 0 ? tolerance : 0.001);
                if (breps is null || breps.Length == 0) return null;
                var brep = breps[0];
                var mesh = MeshGeometry(brep);
                if (mesh is null || mesh.Faces.Count == 0) return null;
                mesh.Normals.ComputeNormals();
                mesh.FaceNormals.ComputeFaceNormals();
                mesh.Compact();
                // An empty id marks a base with no live object, which UvMesh relies on.
                return new BaseSurface(Guid.Empty, mesh, brep);
            }
            catch { return null; }
        }

        // A finer mesh of the source and its face map, or null when the
        // source cannot be meshed again.
        private static Mesh Remesh(GeometryBase geometry, double maxEdge, out FaceMap map)
        {
            map = null;
            try
            {
                switch (geometry)
                {
                    case SubD subd:
                    {
                        Mesh finest = null;
                        // Levels 3 to 5 are tried in order and the first whose average edge is
                        // short enough wins, so the face count grows only as far as needed.
                        for (int level = 3; level <= 5; level++)
                        {
                            var refined = Mesh.CreateFromSubD(subd, level);
                            if (refined is null) break;
                            finest = refined;
                            if (AverageEdgeLength(refined) <= maxEdge)
                            {
                                map = FaceMap.InBlocks(finest.Faces.Count, subd.Faces.Count);
                                return finest;
                            }
                        }
                        // The brep route's face map is discarded, so when it wins the fine mesh
                        // has no map.
                        var fromBrep = FromBrep(subd.ToBrep(), maxEdge, out FaceMap _);
                        // The brep mesh is preferred only when strictly finer on average than the
                        // finest subdivision reached.
                        if (fromBrep is not null && fromBrep.Faces.Count > 0
                            && (finest is null || AverageEdgeLength(fromBrep) < AverageEdgeLength(finest)))
                            return fromBrep;
                        // Each SubD face subdivides into an equal block of mesh faces, so the map
                        // is laid out in blocks.
                        map = finest is null ? null : FaceMap.InBlocks(finest.Faces.Count, subd.Faces.Count);
                        return finest;
                    }
                    case Brep brep:
                        return FromBrep(brep, maxEdge, out map);
                    case Extrusion extrusion:
                        return FromBrep(extrusion.ToBrep(), maxEdge, out map);
                    case Surface surface:
                        return FromBrep(Brep.CreateFromSurface(surface), maxEdge, out map);
                    default:
                        return null;
                }
            }
            catch
            {
                return null;
            }
        }

        // The face map of a mesh joined from the given parts, by the kind of
        // geometry it was meshed from.
        private static FaceMap Traced(GeometryBase geometry, Mesh joined, List<int> partFaces)
        {
            switch (geometry)
            {
                case Brep brep: return PartsPerFace(partFaces, brep.Faces.Count);
                case Extrusion extrusion: return PartsPerFace(partFaces, extrusion.ToBrep()?.Faces.Count ?? 0);
                case Surface _: return PartsPerFace(partFaces, 1);
                case SubD subd: return FaceMap.InBlocks(joined.Faces.Count, subd.Faces.Count);
                case Mesh _: return FaceMap.Identity(joined.Faces.Count);
                default: return null;
            }
        }

        // One part per source face: every mesh face maps to the part it was
        // appended with.  Null when the parts do not match the faces one to one.
        private static FaceMap PartsPerFace(List<int> partFaces, int faces)
        {
            // Parts map to brep faces only when there is exactly one part per face; any other
            // count cannot be matched and gives no map.
            if (partFaces is null || faces <= 0 || partFaces.Count != faces) return null;
            int total = 0;
            foreach (var count in partFaces) total += count;
            if (total <= 0) return null;

            var owners = new int[total];
            int next = 0;
            for (int part = 0; part < partFaces.Count; part++)
            {
                for (int k = 0; k < partFaces[part]; k++)
                    owners[next++] = part;
            }
            return FaceMap.From(owners);
        }

        // A brep meshed with the given maximum edge, but never into more than
        // about MaxRefinedFaces faces.
        private static Mesh FromBrep(Brep brep, double maxEdge, out FaceMap map)
        {
            map = null;
            if (brep is null) return null;

            double area = 0;
            try
            {
                area = AreaMassProperties.Compute(brep)?.Area ?? 0;
            }
            catch
            {
            }
            if (area > 0)
            {
                // The floor keeps the face count near MaxRefinedFaces: an area of 100 gives
                // sqrt(100 / 250000) = 0.02, so a requested edge of 0.01 is raised to 0.02.
                double floor = Math.Sqrt(area / MaxRefinedFaces);
                if (maxEdge < floor) maxEdge = floor;
            }

            var parameters = new MeshingParameters
            {
                MaximumEdgeLength = maxEdge,
                MinimumEdgeLength = maxEdge * 0.1,
                GridAspectRatio = 1,
                SimplePlanes = false
            };
            var meshes = Mesh.CreateFromBrep(brep, parameters);
            if (meshes is null || meshes.Length == 0) return null;

            var joined = new Mesh();
            var partFaces = new List<int>();
            foreach (var mesh in meshes)
            {
                if (mesh is null) continue;
                partFaces.Add(mesh.Faces.Count);
                joined.Append(mesh);
            }
            map = PartsPerFace(partFaces, brep.Faces.Count);
            return joined;
        }

        // The highest subdivision level, at most 4, that keeps the SubD within
        // SubDFaceBudget faces.
        private static int SubDLevel(SubD subd)
        {
            // An empty or missing SubD counts as one face so the level search still returns.
            int faces = Math.Max(1, subd?.Faces.Count ?? 1);
            for (int level = 4; level > 1; level--)
            {
                // Each level multiplies faces by four, so level L gives faces * 4^L; 100 faces at
                // level 4 give 25,600, within the 200,000 budget. The shift is done in long so
                // large counts cannot overflow.
                if (((long)faces << (2 * level)) <= SubDFaceBudget) return level;
            }
            return 1;
        }

        // A mesh of the geometry as it stands, or null for geometry that
        // cannot be a base.
        internal static Mesh MeshGeometry(GeometryBase geometry)
        {
            switch (geometry)
            {
                case Mesh source:
                    return source.DuplicateMesh();
                case SubD subd:
                    return Mesh.CreateFromSubD(subd, SubDLevel(subd));
                case Brep brep:
                {
                    var parts = Mesh.CreateFromBrep(brep, MeshingParameters.FastRenderMesh);
                    if (parts is null || parts.Length == 0) return null;
                    var joined = new Mesh();
                    foreach (var part in parts)
                    {
                        if (part is not null) joined.Append(part);
                    }
                    return joined;
                }
                case Extrusion extrusion:
                {
                    var rendered = extrusion.GetMesh(MeshType.Render);
                    if (rendered is null)
                    {
                        // Meshed as its brep is, every face joined into one mesh.
                        rendered = MeshGeometry(extrusion.ToBrep());
                    }
                    return rendered;
                }
                case Surface surface:
                {
                    var surfaceParts = Mesh.CreateFromBrep(Brep.CreateFromSurface(surface), MeshingParameters.FastRenderMesh);
                    if (surfaceParts is null) return null;
                    return surfaceParts.FirstOrDefault();
                }
                default:
                    return null;
            }
        }

        // Points are sampled along the curve and tested against each
        // candidate's bounding box; of the candidates near enough, the one
        // the points lie closest to on average is the base.
        public static BaseSurface FindFor(RhinoDoc doc, Curve region, Guid ignoreId, out string error)
            => FindFor(doc, region, ignoreId, out error, out _);

        public static BaseSurface FindFor(RhinoDoc doc, Curve region, Guid ignoreId,
                                          out string error, out double worstDistance)
        {
            error = null;
            worstDistance = double.MaxValue;
            if (doc is null || region is null) { error = "No document or region."; return null; }

            var points = SamplePoints(region, 24);
            if (points.Count == 0) { error = "Region curve could not be sampled."; return null; }

            // Reach of the nearest base: half the diagonal of the curve's box.
            var box = region.GetBoundingBox(true);
            // Half the box diagonal is both the distance an object's box is inflated by and the
            // most the average distance may be.
            double reach = box.IsValid ? box.Min.DistanceTo(box.Max) * NearFactor : 0;
            // A curve with no usable box, or a single point, falls back to a thousand document
            // tolerances.
            if (reach <= 0) reach = doc.ModelAbsoluteTolerance * 1000;

            BaseSurface best = null;
            double bestDistance = double.MaxValue;
            double bestWorst = double.MaxValue;

            int considered = 0;
            foreach (var obj in doc.Objects)
            {
                if (obj is null || obj.Id == ignoreId) continue;
                if (!CanBeBase(obj)) continue;

                var bb = obj.Geometry?.GetBoundingBox(true) ?? BoundingBox.Empty;
                if (!bb.IsValid) continue;
                bb.Inflate(reach);
                // An object is meshed only if some sample lies inside its inflated box, so far-off
                // objects cost only a box test.
                if (!points.Any(p => bb.Contains(p))) continue;
                considered++;

                var surface = FromObject(obj);
                if (surface is null) continue;

                double sum = 0, worst = 0;
                foreach (var p in points)
                {
                    var closest = surface.Mesh.ClosestPoint(p);
                    double d = p.DistanceTo(closest);
                    sum += d;
                    if (d > worst) worst = d;
                }
                double dist = sum / points.Count;

                // Strict less-than keeps the first object found on a tie.
                if (dist < bestDistance)
                {
                    bestDistance = dist;
                    bestWorst = worst;
                    best = surface;
                }
            }

            if (best is null)
            {
                error = considered == 0
                    ? "No surface, polysurface, mesh or SubD near this curve to use as a base."
                    : "Nothing near this curve could be meshed as a base.";
                return null;
            }
            // The best candidate is still refused when its average distance is beyond the reach.
            if (bestDistance > reach)
            {
                error = "No base object close enough to this curve.";
                return null;
            }
            worstDistance = bestWorst;
            return best;
        }

        // The open edges of the base as curves; none for a closed base.
        public IReadOnlyList<Curve> RimCurves()
        {
            var rims = new List<Curve>();
            // A closed base has no rim, even if its mesh has naked edges at seams.
            if (IsClosed) return rims;
            var naked = Mesh?.GetNakedEdges();
            if (naked is null) return rims;
            foreach (var polyline in naked)
            {
                if (polyline is null || polyline.Count < 2) continue;
                var curve = polyline.ToPolylineCurve();
                // Degenerate rims of near-zero length are dropped.
                if (curve is not null && curve.GetLength() > RhinoMath.ZeroTolerance)
                    rims.Add(curve);
            }
            return rims;
        }

        // Whether the source is solid, or for a source of no known kind,
        // whether its mesh has no naked edges.
        public bool IsClosed
        {
            get
            {
                switch (_source)
                {
                    case Brep brep: return brep.IsSolid;
                    case SubD subd: return subd.IsSolid;
                    case Extrusion extrusion: return extrusion.IsSolid;
                    case Mesh mesh: return mesh.IsClosed;
                    default:
                        if (Mesh is null || Mesh.Faces.Count == 0) return false;
                        var naked = Mesh.GetNakedEdges();
                        return naked is null || naked.Length == 0;
                }
            }
        }

        // The distance a point may sit off the surface and still count as
        // on it: half an average edge, floored at ten times the document
        // tolerance.
        public double OnSurfaceAllowance(double documentTolerance)
        {
            // With an average edge of 2 and tolerance 0.01 the allowance is max(0.1, 1) = 1.
            return Math.Max(documentTolerance * 10, 0.5 * AverageEdgeLength(Mesh));
        }

        // Whether the faces whose centres lie within the radius of any of the
        // points bend: true when any of their normals is more than 5 degrees
        // off their average.
        public bool IsCurvedNear(IEnumerable<Point3d> points, double radius)
        {
            if (Mesh is null || Mesh.Faces.Count == 0 || points is null) return false;
            var pts = points.ToList();
            if (pts.Count == 0) return false;
            double radiusSquared = radius * radius;

            var normals = new List<Vector3d>();
            for (int i = 0; i < Mesh.Faces.Count; i++)
            {
                var centre = Mesh.Faces.GetFaceCenter(i);
                if (!pts.Any(p => centre.DistanceToSquared(p) <= radiusSquared)) continue;
                var normal = Mesh.FaceNormals.Count > i ? Mesh.FaceNormals[i] : Vector3d.Unset;
                // Faces with a missing or zero normal are left out so they do not skew the
                // average.
                if (normal.IsValid && normal.Unitize()) normals.Add(normal);
            }
            // Fewer than two usable normals cannot show a bend, so the area counts as flat.
            if (normals.Count < 2) return false;

            var total = Vector3d.Zero;
            foreach (var normal in normals) total += normal;
            // Normals that cancel to a zero sum point in opposite directions, so the area counts
            // as curved.
            if (!total.Unitize()) return true;
            foreach (var normal in normals)
            {
                if (Vector3d.VectorAngle(normal, total) > RhinoMath.ToRadians(5.0))
                    return true;
            }
            return false;
        }

        // The base of an arrangement is whatever the command accepts as
        // one: a surface, polysurface, extrusion, mesh or SubD.
        private static bool CanBeBase(RhinoObject obj)
        {
            switch (obj.ObjectType)
            {
                case ObjectType.Brep:
                case ObjectType.Surface:
                case ObjectType.Mesh:
                case ObjectType.Extrusion:
                case ObjectType.SubD:
                    return true;
                default:
                    return false;
            }
        }

        // A set of points spread along a curve, evenly spaced by parameter.
        internal static List<Point3d> SamplePoints(Curve curve, int count)
        {
            var points = new List<Point3d>();
            // Fewer than two samples would divide by zero below; with count 24, the samples sit at
            // parameters 0, 1/23, ..., 1 of the domain, both ends included.
            if (curve is null || count < 2) return points;
            var domain = curve.Domain;
            for (int k = 0; k < count; k++)
                points.Add(curve.PointAt(domain.ParameterAt((double)k / (count - 1))));
            return points;
        }

        // The seed dropped onto the coarse mesh along the axis.
        public bool Drape(Point3d seed, Vector3d axis, out Point3d point, out Vector3d normal)
        {
            return DrapeOnto(Mesh, seed, axis, true, out point, out normal);
        }

        // The seed dropped onto the mesh along the axis, taking the hit nearest
        // the seed; when the line misses, the closest point of the mesh if
        // asked to snap.  The normal is the mesh's at the point found.
        public static bool DrapeOnto(Mesh mesh, Point3d seed, Vector3d axis, bool snapWhenMissed,
                                     out Point3d point, out Vector3d normal)
        {
            point = seed;
            normal = Vector3d.ZAxis;
            if (mesh is null || !axis.Unitize()) return false;

            var box = mesh.GetBoundingBox(true);
            if (!box.IsValid) return false;
            // The line runs the full box diagonal plus one either side of the seed, so it crosses
            // the whole mesh wherever the seed lies.
            double length = box.Min.DistanceTo(box.Max) + 1;

            Point3d[] hits = null;
            try
            {
                // A failed intersection is treated as a miss, so the snap fallback still applies.
                hits = Intersection.MeshLine(mesh, new Line(seed - axis * length, seed + axis * length), out int[] _);
            }
            catch
            {
            }

            if (hits is not null && hits.Length != 0)
            {
                var nearest = hits[0];
                double nearestDistance = seed.DistanceTo(nearest);
                for (int k = 1; k < hits.Length; k++)
                {
                    double d = seed.DistanceTo(hits[k]);
                    if (d < nearestDistance)
                    {
                        nearestDistance = d;
                        nearest = hits[k];
                    }
                }
                point = nearest;
            }
            else
            {
                if (!snapWhenMissed) return false;
                if (mesh.ClosestPoint(seed, out Point3d closest, out Vector3d _, 0) < 0) return false;
                point = closest;
            }

            var meshPoint = mesh.ClosestMeshPoint(point, 0);
            var found = meshPoint is not null ? mesh.NormalAt(meshPoint) : Vector3d.Unset;
            // The normal at the mesh point can be unset or zero; the closest-point normal is then
            // used instead.
            if (!found.IsValid || found.IsZero)
            {
                if (mesh.ClosestPoint(point, out Point3d _, out Vector3d closestNormal, 0) < 0) return false;
                found = closestNormal;
            }
            if (!found.IsValid || found.IsZero || !found.Unitize()) return false;
            normal = found;
            return true;
        }
    }
}
