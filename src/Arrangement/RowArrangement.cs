/*
 * Lays out copies of an object in rows over a 3-D region of a base mesh, where each row is a
 * contour of a guide field evaluated at the region mesh's vertices. Generate derives the along-row
 * step and row step from the footprint and pack mode, then fetches the region and the field.
 * Sections picks adaptively spaced contour values, cuts each triangle at them, joins the cuts into
 * polylines and orients them alike. Each row is walked at a fixed pitch. Candidates failing
 * boundary, sub-row, cross-row or same-row clearance are dropped before TryFrame builds a
 * surface-aligned plane, and Generate leaves the reason for an empty result in LastError.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;

namespace CrowdControl.Arrangement
{
    public sealed class RowArrangement : IArrangement
    {
        /// <summary>
        /// Lower bound on either step as a fraction of its footprint size, so a large negative
        /// spacing cannot shrink a step below a tenth of the object.
        /// </summary>
        private const double MinStepFactor = 0.1;
        /// <summary>
        /// Open rows shorter than this many along-row steps are skipped; closed rows are kept
        /// whatever their length.
        /// </summary>
        private const double MinRowSteps = 0.5;
        /// <summary>
        /// Row depth ratio of hexagonal packing, about 0.866; full roundness scales the row depth
        /// by it.
        /// </summary>
        private static readonly double HexRowFactor = Math.Sqrt(3.0) / 2.0;

        private readonly PackMode _mode;

        public RowArrangement(PackMode mode = PackMode.Hex)
        {
            _mode = mode;
        }

        public PackMode Mode => _mode;
        /// <summary>
        /// Puts the mode into the key, e.g. "Rows:Hex", so each mode gets a distinct key.
        /// </summary>
        public string Key => "Rows:" + _mode;

        public string Name
        {
            get
            {
                // Hex and any other mode value fall to the default label.
                switch (_mode)
                {
                    case PackMode.Grid: return "Grid, wrapped";
                    case PackMode.Brick: return "Brick, wrapped";
                    default: return "Hex, wrapped";
                }
            }
        }

        /// <summary>
        /// Set only by Generate, which clears it at its start and fills it with the reason whenever
        /// it returns no placements; EstimateCount leaves it alone.
        /// </summary>
        public string LastError { get; private set; }

        /// <summary>
        /// Derives the along-row step dx, the row step dy and the stagger of odd rows, and returns
        /// false for a near-zero footprint or step so that callers stop before any geometry work.
        /// </summary>
        private bool TrySteps(ArrangementInput input, out double dx, out double dy, out double rowOffset)
        {
            dx = dy = rowOffset = 0;
            var footprintWidth = input.FootprintWidth;
            var footprintDepth = input.FootprintDepth;
            if (footprintWidth <= 1e-9 || footprintDepth <= 1e-9)
                return false;

            double dyScale = 1;
            if (_mode == PackMode.Hex)
            {
                // Roundness slides the rows together towards the full hexagonal packing.
                var roundness = Math.Max(0, Math.Min(1, input.Roundness));
                // Roundness, clamped to 0..1, scales row depth linearly from 1 down to about
                // 0.866; e.g. roundness 0.5 gives 1 - 0.5 * 0.134 ≈ 0.933.
                dyScale = 1 - roundness * (1 - HexRowFactor);
            }

            // Negative spacing lets objects overlap but is clamped at a tenth of the footprint:
            // width 2 with SpacingX -5 gives max(0.2, -3) = 0.2.
            dx = Math.Max(footprintWidth * MinStepFactor, footprintWidth + input.SpacingX);
            var rowDepth = footprintDepth * dyScale;
            dy = Math.Max(rowDepth * MinStepFactor, rowDepth + input.SpacingY);
            // Brick and Hex stagger odd rows by half a step; Grid keeps columns aligned.
            rowOffset = _mode == PackMode.Grid ? 0 : dx * 0.5;
            // The clamps keep both steps positive, but a footprint just over 1e-9 can still give a
            // step under this threshold.
            return dx > 1e-9 && dy > 1e-9;
        }

        public int EstimateCount(ArrangementInput input)
        {
            if (!TrySteps(input, out var dx, out var dy, out _))
                return 0;
            var patch = Patch(input, out _);
            if (patch == null)
                return 0;
            // Rough count of one object per cell: area 100 with dx 2 and dy 1.5 gives 33.3, which
            // is rounded up to 34; the rejections made in Generate are not counted here.
            var cells = patch.Area / (dx * dy);
            // Clamping before the cast avoids overflow when the area is huge compared with the
            // cell.
            return cells >= int.MaxValue ? int.MaxValue : (int)Math.Ceiling(cells);
        }

        public IReadOnlyList<Placement> Generate(ArrangementInput input)
        {
            // Reset so that a message from an earlier call does not survive a successful run.
            LastError = null;
            var placements = new List<Placement>();
            if (!TrySteps(input, out var dx, out var dy, out var rowOffset))
            {
                LastError = "Object footprint is too small to lay out.";
                return placements;
            }

            MeshRegion patch = Patch(input, out var error);
            if (patch == null)
            {
                LastError = error;
                return placements;
            }

            var mesh = patch.PatchMesh();
            if (mesh == null || mesh.Faces.Count == 0)
            {
                LastError = "Could not isolate the region on the base surface.";
                return placements;
            }

            // The field receives the row step dy; its values define the rows, and its RowReference
            // gives the preferred row direction.
            var field = GuideField.For(input, patch, dy, out var fieldError);
            if (field == null)
            {
                LastError = fieldError;
                return placements;
            }

            // Filling gaps cuts contours four times as often, which adds half and quarter rows
            // between the full rows.
            int subdivisions = input.FillGaps ? 4 : 1;
            var sections = Sections(mesh, field, dy, field.RowReference, subdivisions);
            if (sections.Count == 0)
            {
                LastError = "The region is too small for a single row.";
                return placements;
            }

            // Sorting by Level and then by Plane places every full row before any half row, and
            // every half row before any quarter row, so finer rows only fill the space the coarser
            // ones left.
            if (subdivisions > 1)
                sections.Sort((a, b) => a.Level != b.Level ? a.Level - b.Level : a.Plane - b.Plane);

            // Sub-level rows must keep 0.8 of a row step from anything placed on earlier rows;
            // this hash exists only when gaps are filled.
            double levelClearance = dy * 0.8;
            var levelHash = subdivisions > 1 ? new SpatialHash(levelClearance) : null;
            // Points closer than 0.85 of a row step to registered points of other rows are
            // rejected; the current rowId is passed so that its own points are left to the
            // along-row test below.
            double clearance = dy * 0.85;
            var spacing = new SpatialHash(dy);

            // Rotation and jitter use separate generators seeded from Seed, so jitter draws do not
            // shift the sequence of rotation angles.
            var random = input.Rotation == RotationMode.Random ? new Random(input.Seed) : null;
            double yaw = input.Rotation == RotationMode.Fixed ? RhinoMath.ToRadians(input.RotationAngle) : 0.0;
            // Common axis along the rows: the field's preferred direction, or else the chord of
            // the longest row.
            var reference = RowAxis(sections, field.RowReference);
            bool hasReference = reference.IsValid && !reference.IsZero;
            // Order 1 means no disorder; Order 0 gives full jitter of up to half a pitch along the
            // row and half a row step across it.
            double disorder = Math.Max(0, Math.Min(1, 1 - input.Order));
            var jitter = disorder > 1e-9 ? new Random(input.Seed * 397 + 11) : null;

            var rowPoints = new List<Point3d>();
            var rowAlong = new List<double>();
            int rowId = 0;
            foreach (var section in sections)
            {
                double length = section.Row.Length;
                // An open row shorter than half a step holds no useful point; rowId only advances
                // for kept rows, so every placed point's row tag is unique to its row.
                if (length < dx * MinRowSteps && !section.Row.IsClosed)
                    continue;

                rowPoints.Clear();
                rowAlong.Clear();
                rowId++;

                bool closed = section.Row.IsClosed;
                double pitch = dx;
                int count = int.MaxValue;
                if (closed)
                {
                    // A closed row is divided evenly so its seam does not crowd.
                    count = Math.Max(1, (int)Math.Floor(length / dx));
                    // E.g. length 10 with dx 3 gives count 3 and pitch about 3.33, so the gap
                    // across the seam matches the others.
                    pitch = length / count;
                }

                // Even rows start at 0. Odd rows are staggered by half the pitch on closed rows or
                // by rowOffset on open ones. Because of how the ternary groups, only odd rows get
                // input.Offset added.
                double start = (section.Index & 1) == 0 ? 0 : (closed ? pitch * 0.5 : rowOffset) + input.Offset;
                if (hasReference)
                    start -= new Vector3d(section.Row[0]) * reference;
                // Wraps start into [0, pitch): for a row along the axis whose start projects to
                // 7.3 with pitch 2, start becomes -7.3 and wraps to 0.7, which puts the first
                // point at 8, a multiple of 2.
                start -= Math.Floor(start / pitch) * pitch;

                for (int k = 0; k < count; k++)
                {
                    // Open rows stop once past their end; closed rows wrap, so count points go
                    // around exactly once.
                    double along = start + k * pitch;
                    if (closed)
                        along %= length;
                    else if (along > length + 1e-9)
                        break;
                    if (jitter != null)
                        along += (jitter.NextDouble() - 0.5) * disorder * pitch;
                    // C# % keeps the sign of the dividend, so this double modulo maps a negative
                    // jittered value back into [0, length).
                    if (closed && length > 1e-12)
                        along = (along % length + length) % length;

                    // On open rows jitter can push along below 0 or past the end; that yields an
                    // unset point, and the candidate is dropped.
                    var point = PointAtLength(section.Row, along, out var tangent);
                    if (!point.IsValid)
                        continue;
                    if (jitter != null)
                        point = Drift(mesh, point, tangent, (jitter.NextDouble() - 0.5) * disorder * dy);

                    if (input.KeepInside && input.ClearanceRadius > 0 && input.IsNearBoundary(point, input.ClearanceRadius))
                        continue;
                    // Half and quarter rows yield to points from rows that are already finished;
                    // the current row's own points reach levelHash only after the row ends.
                    if (section.Level > 0 && levelHash != null && levelHash.HasNeighbourWithin(point, levelClearance))
                        continue;
                    if (spacing.HasForeignNeighbourWithin(point, clearance, rowId))
                        continue;

                    // Within the same row only points far apart along it can meet, e.g. where a row bends back.
                    bool crowded = false;
                    for (int n = 0; n < rowPoints.Count && !crowded; n++)
                    {
                        double gap = Math.Abs(rowAlong[n] - along);
                        if (closed && length > 1e-12)
                            gap = Math.Min(gap, length - gap);
                        // Neighbours within two pitches along the row are already spaced by the
                        // pitch, so only farther ones are tested by straight-line distance; on
                        // closed rows the gap is measured the short way round the loop.
                        if (!(gap <= pitch * 2))
                            crowded = point.DistanceTo(rowPoints[n]) < clearance;
                    }
                    // A candidate is also dropped when no frame can be built on the region mesh.
                    if (crowded || !TryFrame(patch.Mesh, point, tangent, input.Depth, out var frame))
                        continue;

                    // Random mode draws a fresh angle in [0, 2π) for each placement; fixed mode
                    // reuses the same yaw, and the rotation is skipped when it is zero.
                    double angle = random != null ? random.NextDouble() * 2 * Math.PI : yaw;
                    if (Math.Abs(angle) > 1e-12)
                        frame.Rotate(angle, frame.ZAxis, frame.Origin);

                    rowPoints.Add(point);
                    rowAlong.Add(along);
                    spacing.Add(point, rowId);
                    placements.Add(new Placement(frame));
                }

                // Only finished rows feed levelHash, so the points of one sub-level row never
                // block each other through it.
                if (levelHash != null)
                    foreach (var placed in rowPoints)
                        levelHash.Add(placed);
            }

            // Even when no input failed, an empty result still carries a reason in LastError, like
            // the early returns.
            if (placements.Count == 0)
                LastError = "Nothing placed — the objects may be larger than the region.";
            return placements;
        }

        /// <summary>
        /// The cross product of the surface normal and the row tangent gives the direction across
        /// the row; the moved point is then pulled back onto the mesh, and any failure returns the
        /// point unchanged.
        /// </summary>
        private static Point3d Drift(Mesh mesh, Point3d point, Vector3d tangent, double distance)
        {
            if (mesh == null || Math.Abs(distance) < 1e-12)
                return point;
            var meshPoint = mesh.ClosestMeshPoint(point, 0.0);
            var normal = meshPoint != null ? mesh.NormalAt(meshPoint) : Vector3d.Unset;
            if (!normal.IsValid || !normal.Unitize())
                return point;
            var sideways = Vector3d.CrossProduct(normal, tangent);
            if (!sideways.Unitize())
                return point;
            var moved = mesh.ClosestPoint(point + sideways * distance);
            return moved.IsValid ? moved : point;
        }

        /// <summary>
        /// Requests the region with the mean of footprint width and depth (e.g. 2 and 1 give 1.5),
        /// along with the error text used when no region can be built.
        /// </summary>
        private static MeshRegion Patch(ArrangementInput input, out string error)
        {
            return MeshRegion.For(
                input, 0.5 * (input.FootprintWidth + input.FootprintDepth),
                "A wrapped fit needs a 3-D region on a base object.", out error);
        }

        // ----- section generation via contour level sets -----

        private static List<Section> Sections(Mesh patchMesh, GuideField field, double dy, Vector3d preferredRowDirection, int subdivisions = 1)
        {
            // Evaluates the field at every vertex to find its range, lets ContourLevels pick
            // values, cuts each face at the values it spans, and joins each level's segments into
            // polylines tagged with their level index.
            var sections = new List<Section>();
            if (subdivisions < 1)
                subdivisions = 1;
            // Target spacing between neighbouring contours; e.g. dy 1.5 with 4 subdivisions aims
            // for 0.375.
            double levelStep = dy / subdivisions;

            var vertices = patchMesh.Vertices.ToPoint3dArray();
            var distance = new double[vertices.Length];
            double low = double.MaxValue;
            double high = double.MinValue;
            for (int i = 0; i < vertices.Length; i++)
            {
                double value = field.ValueAt(vertices[i]);
                distance[i] = value;
                if (value < low)
                    low = value;
                if (value > high)
                    high = value;
            }
            // low stays above high only for a mesh without vertices.
            if (low > high)
                return sections;

            var levels = ContourLevels(patchMesh, vertices, distance, low, high, levelStep);
            if (levels == null || levels.Length == 0)
                return sections;

            int levelCount = levels.Length;
            var segments = new List<Curve>[levelCount];
            var hits = new List<Point3d>(2);
            for (int f = 0; f < patchMesh.Faces.Count; f++)
            {
                var face = patchMesh.Faces[f];
                // Only corners A, B and C are read, so each face is cut as a triangle.
                int a = face.A;
                int b = face.B;
                int c = face.C;
                double dA = distance[a];
                double dB = distance[b];
                double dC = distance[c];
                double faceLow = Math.Min(dA, Math.Min(dB, dC));
                double faceHigh = Math.Max(dA, Math.Max(dB, dC));
                // LowerBound skips the levels below the face's minimum, and the loop stops at the
                // first level above its maximum, so each face visits only the levels it can cross.
                for (int level = LowerBound(levels, faceLow); level < levelCount && levels[level] <= faceHigh; level++)
                {
                    double target = levels[level];
                    hits.Clear();
                    Crossing(vertices, distance, a, b, target, hits);
                    Crossing(vertices, distance, b, c, target, hits);
                    Crossing(vertices, distance, c, a, target, hits);
                    // The half-open crossing test gives each triangle zero or two hits; two
                    // coinciding hits, as when only one corner reaches the level, form no segment.
                    if (hits.Count != 2 || hits[0].DistanceTo(hits[1]) <= 1e-12)
                        continue;
                    (segments[level] ?? (segments[level] = new List<Curve>())).Add(new LineCurve(hits[0], hits[1]));
                }
            }

            for (int level = 0; level < levelCount; level++)
            {
                var pieces = segments[level];
                if (pieces == null || pieces.Count == 0)
                    continue;
                // Segments of one level are joined at 1e-6 tolerance into chains, and a closed
                // chain becomes a closed row.
                var joined = Curve.JoinCurves(pieces, 1e-6);
                if (joined == null)
                    continue;
                foreach (var curve in joined)
                {
                    // The level index becomes Plane, from which Section derives row parity and
                    // fill level.
                    if (curve != null && curve.TryGetPolyline(out var row) && row.Count >= 2)
                        sections.Add(new Section(row, level, subdivisions));
                }
            }

            // Turns every row to a shared direction, so that staggering and the along-axis
            // alignment in Generate agree from row to row.
            OrientTogether(sections, preferredRowDirection, patchMesh, field, dy);
            return sections;
        }

        /// <summary>
        /// Binary search for the first level not below value, or the array length if there is none:
        /// levels {0, 1, 2} with value 1.5 give 2.
        /// </summary>
        private static int LowerBound(double[] levels, double value)
        {
            int low = 0, high = levels.Length;
            while (low < high)
            {
                int middle = (low + high) / 2;
                if (levels[middle] < value)
                    low = middle + 1;
                else
                    high = middle;
            }
            return low;
        }

        /// <summary>
        /// Chooses contour values from low upward so that neighbouring contours sit about step
        /// apart in space where the field is steepest, and farther apart elsewhere. Faces are
        /// indexed in 256 equal value bands, so each stride scans only the faces near its own value
        /// range.
        /// </summary>
        private static double[] ContourLevels(
            Mesh mesh, Point3d[] vertices, double[] value, double low, double high, double step)
        {
            // No levels for a zero step or a flat field; Sections then returns no rows.
            if (step <= 1e-12 || high - low <= 1e-12)
                return null;
            const int bands = 256;
            double width = (high - low) / bands;
            if (width <= 1e-15)
                return null;

            int faceCount = mesh.Faces.Count;
            var steepest = new double[faceCount];
            var bandLow = new double[faceCount];
            var bandHigh = new double[faceCount];
            var table = new List<int>[bands];
            for (int i = 0; i < faceCount; i++)
            {
                var face = mesh.Faces[i];
                var a = vertices[face.A];
                var b = vertices[face.B];
                var c = vertices[face.C];
                double wA = value[face.A];
                double wB = value[face.B];
                double wC = value[face.C];
                var u = b - a;
                var v = c - a;
                var normal = Vector3d.CrossProduct(u, v);
                double area2 = normal.SquareLength;
                bandLow[i] = Math.Min(wA, Math.Min(wB, wC));
                bandHigh[i] = Math.Max(wA, Math.Max(wB, wC));
                steepest[i] = -1.0;
                if (area2 < 1e-18)
                    continue;

                // Gradient of the value interpolated linearly over the triangle, built from the
                // two edge differences and the face normal; degenerate or flat faces keep -1 and
                // stay out of the bands.
                var gradient = ((wB - wA) * Vector3d.CrossProduct(v, normal)
                    + (wC - wA) * Vector3d.CrossProduct(normal, u)) / area2;
                double length = gradient.Length;
                if (length < 1e-12)
                    continue;

                // Distance in space per unit of value: where the gradient is 2, one unit of value
                // spans 0.5.
                steepest[i] = 1.0 / length;
                // The face joins every band its value range overlaps; clamping to 0..255 is needed
                // because high itself maps to index 256.
                int first = (int)((bandLow[i] - low) / width);
                int last = (int)((bandHigh[i] - low) / width);
                first = Math.Max(0, Math.Min(bands - 1, first));
                last = Math.Max(0, Math.Min(bands - 1, last));
                for (int band = first; band <= last; band++)
                    (table[band] ?? (table[band] = new List<int>())).Add(i);
            }

            var levels = new List<double> { low };

            // The minimum stride and the cap of 20000 levels bound the loop on a steep or noisy
            // field.
            double floor = (high - low) / 20000.0;
            double target = low;
            while (target < high && levels.Count < 20000)
            {
                double levelStride = width;
                // fixed-point iteration: the level step follows the tightest stretch in its own range
                for (int pass = 0; pass < 3; pass++)
                {
                    double tightest = Tightest(
                        table, steepest, bandLow, bandHigh, low, width, bands,
                        target, target + levelStride);
                    // When no sloped face lies in the range, the stride stays at one band width.
                    if (tightest >= double.MaxValue)
                    {
                        levelStride = width;
                        break;
                    }
                    // Value stride that spaces contours by step across the tightest face: with
                    // step 1.5 where one unit spans 0.5, the stride is 3.
                    double stride = Math.Max(floor, step / tightest);
                    if (Math.Abs(stride - levelStride) <= levelStride * 0.02)
                    {
                        levelStride = stride;
                        break;
                    }
                    levelStride = stride;
                }
                // The last level may lie past high; no face reaches it, so it yields no segment.
                target += Math.Max(floor, levelStride);
                levels.Add(target);
            }

            return levels.ToArray();
        }

        /// <summary>
        /// Tightest stretch in range, over every face the banding table marks whose value band
        /// reaches it.
        /// </summary>
        private static double Tightest(List<int>[] bands, double[] stretch,
            double[] faceLow, double[] faceHigh, double low, double width, int bandCount,
            double from, double to)
        {
            // Band indices are clamped to the table; because bands are coarser than the interval,
            // each face is rechecked below against the exact range.
            int first = Math.Max(0, Math.Min(bandCount - 1, (int)((from - low) / width)));
            int last = Math.Max(0, Math.Min(bandCount - 1, (int)((to - low) / width)));

            double tightest = double.MaxValue;
            for (int band = first; band <= last; band++)
            {
                var members = bands[band];
                if (members == null)
                    continue;
                foreach (int face in members)
                {
                    if (stretch[face] <= 0.0)
                        continue;
                    if (faceHigh[face] < from || faceLow[face] > to)
                        continue;
                    if (stretch[face] < tightest)
                        tightest = stretch[face];
                }
            }
            return tightest;
        }

        // ----- ordering and handedness -----

        private static Vector3d RowAxis(List<Section> sections, Vector3d preferred)
        {
            // A usable preferred direction wins and is returned as a unit vector; one that cannot
            // be unitized gives Unset rather than falling back to the rows.
            if (preferred.IsValid && !preferred.IsZero)
            {
                var unit = preferred;
                return unit.Unitize() ? unit : Vector3d.Unset;
            }

            Vector3d best = Vector3d.Unset;
            double longest = -1;
            foreach (var section in sections)
            {
                var span = section.Row.Length;
                // Only a strictly longer row replaces the best, so ties keep the earlier row;
                // closed rows have a zero chord and are skipped.
                if (span <= longest)
                    continue;
                var direction = section.Row[section.Row.Count - 1] - section.Row[0];
                if (!direction.Unitize())
                    continue;
                longest = span;
                best = direction;
            }
            return best;
        }

        private static void OrientTogether(
            List<Section> sections, Vector3d preferred, Mesh mesh, GuideField field, double spacing)
        {
            if (sections.Count == 0)
                return;
            var reference = RowAxis(sections, preferred);
            // Field samples are taken 5% of the row spacing to each side, never below 1e-6.
            double step = Math.Max(spacing * 0.05, 1e-6);
            foreach (var section in sections)
            {
                int vote = Handedness(section.Row, mesh, field, step);
                if (vote == 0)
                {
                    if (!reference.IsValid || reference.IsZero)
                        continue;
                    // A row with no clear vote is pointed along the reference axis by its chord.
                    vote = (section.Row[section.Row.Count - 1] - section.Row[0]) * reference >= 0 ? 1 : -1;
                }
                // Reversing in place changes the row held in the caller's list, because Polyline
                // is a class even though Section is a struct.
                if (vote < 0)
                    section.Row.Reverse();
            }
        }

        /// <summary>
        /// Turn of one row relative to the field's uphill direction, sampled at three points:
        /// positive where the uphill side lies to the row's left, negative otherwise.
        /// </summary>
        private static int Handedness(Polyline row, Mesh mesh, GuideField field, double step)
        {
            if (row == null || row.Count < 2 || mesh == null || field == null)
                return 0;
            int vote = 0;
            const int Samples = 3;
            for (int i = 1; i <= Samples; i++)
            {
                // Samples sit near a quarter, a half and three quarters of the vertex count,
                // clamped so that a next vertex exists: ten vertices give indices 2, 5 and 7.
                int index = Math.Min(row.Count - 2, Math.Max(0, row.Count * i / (1 + Samples)));
                var direction = row[index + 1] - row[index];
                if (!direction.Unitize())
                    continue;
                var point = row[index];
                var meshPoint = mesh.ClosestMeshPoint(point, 0.0);
                var normal = meshPoint != null ? mesh.NormalAt(meshPoint) : Vector3d.Unset;
                if (!normal.IsValid || normal.IsZero || !normal.Unitize())
                    continue;
                var uphill = Uphill(field, point, normal, step);
                if (uphill.IsZero)
                    continue;
                // Each sample adds +1 when the segment direction has a non-negative component
                // along normal × uphill, and -1 otherwise; three valid samples never tie.
                vote += direction * Vector3d.CrossProduct(normal, uphill) >= 0 ? 1 : -1;
            }
            return vote;
        }

        /// <summary>
        /// Projects v onto the plane with this unit normal and unitizes it, or gives zero when v is
        /// parallel to the normal.
        /// </summary>
        private static Vector3d Flatten(Vector3d v, Vector3d normal)
        {
            var pulled = v - normal * (v * normal);
            return pulled.Unitize() ? pulled : Vector3d.Zero;
        }

        /// <summary>
        /// Estimates the field's rising direction in the tangent plane by central differences along
        /// two orthogonal tangents; the differences are not divided by 2 * step because only the
        /// direction is kept.
        /// </summary>
        private static Vector3d Uphill(GuideField field, Point3d point, Vector3d normal, double step)
        {
            // World X serves as the first tangent unless the normal lies along X, in which case Y
            // is used.
            var first = Flatten(Vector3d.XAxis, normal);
            if (first.IsZero)
                first = Flatten(Vector3d.YAxis, normal);
            if (first.IsZero)
                return Vector3d.Zero;
            var second = Vector3d.CrossProduct(normal, first);
            if (!second.Unitize())
                return Vector3d.Zero;
            double alongFirst = field.ValueAt(point + first * step) - field.ValueAt(point - first * step);
            double alongSecond = field.ValueAt(point + second * step) - field.ValueAt(point - second * step);
            var uphill = first * alongFirst + second * alongSecond;
            return uphill.Unitize() ? uphill : Vector3d.Zero;
        }

        // ----- geometry helpers -----

        private static void Crossing(
            Point3d[] vertices, double[] distance, int i, int j, double target,
            List<Point3d> hits)
        {
            // Half-open test: one end below target, the other at or above it, so a face's edges
            // cross in pairs and the divisor below cannot be zero.
            double a = distance[i];
            double b = distance[j];
            bool crosses = a < target && b >= target || b < target && a >= target;
            if (!crosses)
                return;
            // E.g. values 1 and 3 with target 2 give t = 0.5, the midpoint of the edge.
            double t = (target - a) / (b - a);
            hits.Add(vertices[i] + (vertices[j] - vertices[i]) * t);
        }

        /// <summary>
        /// Walks the segments, skipping zero-length ones, to find the point and unit tangent at an
        /// arc length; a negative length or one past the end gives Unset.
        /// </summary>
        private static Point3d PointAtLength(Polyline row, double along, out Vector3d tangent)
        {
            tangent = Vector3d.Unset;
            if (row == null || row.Count < 2 || along < 0)
                return Point3d.Unset;
            double walked = 0;
            for (int i = 1; i < row.Count; i++)
            {
                var a = row[i - 1];
                var b = row[i];
                double length = a.DistanceTo(b);
                if (length <= 1e-12)
                    continue;
                // Using >= lets an along equal to the full length return the last vertex.
                if (walked + length >= along)
                {
                    double t = (along - walked) / length;
                    tangent = b - a;
                    if (!tangent.Unitize())
                        return Point3d.Unset;
                    return a + (b - a) * t;
                }
                walked += length;
            }
            return Point3d.Unset;
        }

        /// <summary>
        /// The origin is the point moved by depth against the surface normal, X is the tangent
        /// flattened onto the surface, and Y is normal × X, so the plane's Z equals the normal and
        /// rotations in Generate spin about it.
        /// </summary>
        private static bool TryFrame(Mesh mesh, Point3d point, Vector3d tangent, double depth, out Plane frame)
        {
            frame = Plane.Unset;
            if (mesh == null)
                return false;
            var meshPoint = mesh.ClosestMeshPoint(point, 0.0);
            var normal = meshPoint != null ? mesh.NormalAt(meshPoint) : Vector3d.Unset;
            if (!normal.IsValid || normal.IsZero)
            {
                // When the closest mesh point gives no usable normal, the closest-point call with
                // normal output is tried instead; a negative result means no hit.
                if (mesh.ClosestPoint(point, out var foot, out var footNormal, 0.0) < 0)
                    return false;
                normal = footNormal;
            }
            if (!normal.Unitize())
                return false;
            // Fails when the tangent runs along the normal.
            var orthogonalPull = tangent - normal * (tangent * normal);
            if (!orthogonalPull.Unitize())
                return false;
            var binormal = Vector3d.CrossProduct(normal, orthogonalPull);
            if (!binormal.Unitize())
                return false;
            frame = new Plane(point - normal * depth, orthogonalPull, binormal);
            return frame.IsValid;
        }

        /// <summary>
        /// Row polyline together with its contour index, row parity index and fill level.
        /// </summary>
        private readonly struct Section
        {
            public Section(Polyline row, int plane, int subdivisions)
            {
                Row = row;
                Plane = plane;
                // sub-lattice rows share the lattice's row index
                Index = subdivisions > 1 ? plane / subdivisions : plane;
                // Level 0 marks full rows; sub-rows get higher levels the more finely they split a
                // row gap.
                Level = LevelOf(plane, subdivisions);
            }

            public Polyline Row { get; }
            public int Plane { get; }
            public int Index { get; }
            public int Level { get; }

            private static int LevelOf(int plane, int subdivisions)
            {
                // Multiples of subdivisions are the full rows.
                if (subdivisions <= 1 || plane == 0 || plane % subdivisions == 0)
                    return 0;
                // Lowest set bit of the index: with subdivisions 4, plane 2 gives 2, and plane 1
                // or 3 gives 1.
                int lowestBit = plane & -plane;
                int level = 0;
                // Counts halvings from subdivisions down to the lowest bit: plane 2 needs one
                // (level 1, a half row), and planes 1 and 3 need two (level 2, quarter rows).
                for (int c = subdivisions; c > lowestBit; c >>= 1)
                    level++;
                return level;
            }
        }
    }
}
