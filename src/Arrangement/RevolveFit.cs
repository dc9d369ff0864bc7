using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;

namespace CrowdControl.Arrangement
{
    /// <summary>
    /// A shape read as a profile revolved about an axis, and points
    /// laid in rings along that profile.
    /// </summary>
    public static class RevolveFit
    {
        // The most points Bands will lay on one shape.
        private const int MaxMembers = 2000000;

        // The share of the widest radius by which the radius must vary
        // along the profile before it counts as varying.
        private const double RadiusVariesShare = .001;

        // Samples along a profile when its radius is measured.
        private const int RadiusSamples = 32;

        // The most a fitted shape may miss its surface by, as a share
        // of its widest radius.
        private const double FitShare = .15;

        // Samples in each direction of a surface's domain when a
        // revolution is fitted to it.
        private const int FitSamples = 24;

        // Stations along the fitted axis where the profile is measured.
        private const int FitStations = 48;

        // An end station whose radius is at most this share of the
        // widest is taken as a pole on the axis.
        private const double PoleShare = .1;

        // The turns, in degrees, a fitted shape is spun through to
        // test it.
        private static readonly double[] FitTurns = { 30, 60, 90, 137 };

        public readonly struct Revolved
        {
            public Revolved(Line axis, Curve profile, Interval sweep)
                : this(axis, profile, sweep, 0.0)
            {
            }

            public Revolved(Line axis, Curve profile, Interval sweep, double slack)
            {
                Axis = axis;
                Profile = profile;
                Sweep = sweep;

                // Negative slack is read as an exact revolution.
                Slack = slack > 0.0 ? slack : 0.0;
            }

            public Line Axis { get; }
            public Curve Profile { get; }
            public Interval Sweep { get; }

            // How far the surface strays from a true revolution about
            // the axis; zero for an exact one.
            public double Slack { get; }

            public bool IsValid
            {
                get
                {
                    return Profile != null &&
                        Profile.IsValid &&
                        Axis.Length > RhinoMath.ZeroTolerance;
                }
            }
        }

        /// <summary>
        /// A single-face Brep or a surface read as a revolution: a
        /// revolved surface, a sphere, a torus, a cone or a cylinder.
        /// Any other surface has a revolution fitted to it; where none
        /// fits, false is returned.
        /// </summary>
        public static bool TryFind(GeometryBase geometry, double tolerance,
            out Revolved revolved)
        {
            revolved = default;

            // A non-positive tolerance would fail every shape test, so a tiny default is used.
            if (tolerance <= 0.0)
                tolerance = RhinoMath.SqrtEpsilon;

            Surface surface = null;

            // Only single-face Breps are read; a multi-face Brep returns false.
            if (geometry is Brep brep && brep.Faces.Count == 1)
                surface = brep.Faces[0].UnderlyingSurface();
            else if (geometry is Surface bareSurface)
                surface = bareSurface;

            if (surface == null)
                return false;

            // A surface built as a revolution keeps its own axis,
            // profile and sweep.
            RevSurface revolution = surface as RevSurface;

            if (revolution == null)
            {
                if (surface.TryGetSphere(out Sphere sphere, tolerance))
                    revolution = RevSurface.CreateFromSphere(sphere);
                else if (surface.TryGetTorus(out Torus torus, tolerance))
                    revolution = RevSurface.CreateFromTorus(torus);
                else if (surface.TryGetCone(out Cone cone, tolerance))
                    revolution = RevSurface.CreateFromCone(cone);
                else if (surface.TryGetCylinder(out Cylinder cylinder, tolerance))
                    revolution = RevSurface.CreateFromCylinder(cylinder);
            }

            // Only a surface of no recognised revolved kind falls through to the fit.
            if (revolution == null)
                return TryFit(surface, out revolved);

            // The curve the revolution spins about its axis.
            Curve profile = revolution.Curve?.DuplicateCurve();

            if (profile == null ||
                profile.GetLength() <= RhinoMath.ZeroTolerance)
                return false;

            revolved = new Revolved(revolution.Axis, profile, revolution.Angle);

            return revolved.IsValid;
        }

        // A surface of no known revolved kind: its principal axes
        // through the centre of its samples are tried in turn, and the
        // first about which the spun samples stay close to the surface
        // gives a full revolution of the averaged profile.
        private static bool TryFit(Surface surface, out Revolved revolved)
        {
            revolved = default;

            if (surface == null)
                return false;

            List<Point3d> points = Sample(surface);

            // Too few valid samples, here fewer than 16, give no reliable axis.
            if (points.Count < RadiusSamples / 2)
                return false;

            if (!Principals(points, out Point3d centre,
                out Vector3d[] directions))
                return false;

            foreach (Vector3d direction in directions)
            {
                var axis = new Line(centre, centre + direction);

                if (axis.Length <= RhinoMath.ZeroTolerance)
                    continue;

                // The widest radius of the samples about this axis.
                double most = 0.0;

                foreach (Point3d point in points)
                    most = Math.Max(most, Radius(point, axis));

                if (most <= RhinoMath.ZeroTolerance)
                    continue;

                // A shape that misses itself when spun about the axis
                // was swept about another.
                double offSweep = Wobble(surface, points, axis);

                // A spin that lands more than 15 percent of the widest radius off the surface
                // rejects this axis; a surface of radius 10 may miss by at most 1.5.
                if (offSweep > most * FitShare)
                    continue;

                Curve profile = Section(points, centre, direction, most);

                if (profile == null)
                    continue;

                // A fitted shape is always taken as a full turn; its slack records how far it
                // missed.
                var candidate = new Revolved(axis, profile,
                    new Interval(0.0, RhinoMath.TwoPI), offSweep);

                if (candidate.IsValid)
                {
                    revolved = candidate;

                    return true;
                }
            }

            return false;
        }

        /// <summary>The points in rings a revolved shape carries:
        /// stations along the profile about <paramref name="between"/>
        /// apart, and on each station's ring points about
        /// <paramref name="along"/> apart round the axis. On a full
        /// turn every other ring is turned by <paramref name="stagger"/>
        /// of a step. A ring is thinned until neighbouring points are at
        /// least <paramref name="minChord"/> apart. Nothing is returned
        /// when the shape would take more than MaxMembers points.</summary>
        public static IEnumerable<Point3d> Bands(Revolved revolved,
            double along, double between, double stagger,
            double minChord = 0.0)
        {
            if (!revolved.IsValid || along <= 1e-12 ||
                between <= 1e-12)
                yield break;

            Line axis = revolved.Axis;
            Vector3d direction = axis.Direction;

            if (!direction.Unitize())
                yield break;

            Curve profile = revolved.Profile;
            double length = profile.GetLength();

            if (length <= 1e-12)
                yield break;

            double sweep = revolved.Sweep.Length;

            if (Math.Abs(sweep) <= 1e-12)
                yield break;

            // A sweep within 1e-6 of a full turn is treated as closed, so its first and last rings
            // meet and no end point is repeated.
            bool wraps = Math.Abs(Math.Abs(sweep) - RhinoMath.TwoPI) < 1e-6;

            // A closed profile does not repeat its first station at
            // its end.
            int steps = Math.Max(1, (int)Math.Round(length / between));
            int stations = profile.IsClosed ? steps : steps + 1;

            // Every station counted at the widest ring.
            if ((long)stations *
                (long)Math.Ceiling(Math.Abs(sweep) * Radius(profile, axis) / along)
                    > MaxMembers)
                yield break;

            // Stations follow the profile, so the spacing between rings
            // is the distance along the shape.
            for (int station = 0; station < stations; station++)
            {
                if (!profile.LengthParameter(length * station / steps,
                    out double parameter))
                    continue;

                Point3d point = profile.PointAt(parameter);

                double radius = Radius(point, axis);

                // The ring count rounds arc length over spacing: a full turn at radius 1 with
                // spacing 1 gives 6 points; a ring on the axis still gets one point.
                int count = Math.Max(1,
                    (int)Math.Round(Math.Abs(sweep) * radius / along));

                // Fewer points on a ring whose neighbours would sit
                // closer than the minimum chord.
                while (count > 1 &&
                    2.0 * radius * Math.Sin(Math.Abs(sweep) / (2 * count))
                        < minChord)
                    count--;

                // An open sweep places both end angles, so it takes one more point than its steps.
                int members = wraps ? count : count + 1;

                double phase = (station & 1) == 1 ? stagger : 0.0;

                for (int i = 0; i < members; i++)
                {
                    // The stagger only shifts rings on a full turn; an open sweep keeps its ends
                    // at the sweep limits.
                    double angle = revolved.Sweep.T0 + (wraps ?
                        sweep * (i + phase) / count :
                        sweep * i / count);

                    Point3d p = point;

                    p.Transform(Transform.Rotation(angle, direction, axis.From));

                    yield return p;
                }
            }
        }

        // The farthest any sample, spun about the axis through each of
        // the test turns, lands from the surface.
        private static double Wobble(Surface surface, List<Point3d> points, Line axis)
        {
            Vector3d direction = axis.Direction;

            // A zero axis cannot be spun about, so the worst miss is reported to reject it.
            if (!direction.Unitize())
                return double.MaxValue;

            double off = 0.0;

            foreach (double turn in FitTurns)
            {
                Transform spin = Transform.Rotation(RhinoMath.ToRadians(turn), direction, axis.From);

                foreach (Point3d point in points)
                {
                    Point3d turned = point;

                    turned.Transform(spin);

                    // A failed projection rejects the axis outright.
                    if (!surface.ClosestPoint(turned, out double u, out double v))
                        return double.MaxValue;

                    double miss = turned.DistanceTo(surface.PointAt(u, v));

                    if (miss > off)
                        off = miss;

                    // Stops early once the miss is already too large to matter.
                    if (off > 1e12)
                        return off;
                }
            }

            return off;
        }

        // The profile along the found axis: the samples binned into
        // stations along it, each station's mean radius laid out to one
        // side, and an end station near the axis pulled onto it.
        private static Curve Section(List<Point3d> points, Point3d centre,
            Vector3d direction, double most)
        {
            Vector3d axial = direction;

            if (!axial.Unitize())
                return null;

            // Any direction square to the axis serves; X is used when the axis lies along Z.
            Vector3d across = Vector3d.CrossProduct(axial, Vector3d.ZAxis);

            if (across.Length <= RhinoMath.ZeroTolerance)
                across = Vector3d.CrossProduct(axial, Vector3d.XAxis);

            if (!across.Unitize())
                return null;

            var axis = new Line(centre, centre + axial);

            double low = double.MaxValue;
            double high = double.MinValue;

            foreach (Point3d point in points)
            {
                double tip = (point - centre) * axial;

                if (tip < low) low = tip;
                if (tip > high) high = tip;
            }

            if (high - low <= RhinoMath.ZeroTolerance)
                return null;

            // The summed radius at each station, and how many samples
            // fell there.
            var sum = new double[FitStations];
            var taken = new int[FitStations];

            foreach (Point3d point in points)
            {
                // Maps the axial span onto stations 0 to 47 with rounding; the clamps only catch
                // rounding at the ends.
                int station = (int)(((point - centre) * axial - low) /
                    (high - low) * (FitStations - 1) + 0.5);

                if (station < 0) station = 0;
                if (station >= FitStations) station = FitStations - 1;

                sum[station] += Radius(point, axis);
                taken[station]++;
            }

            var sectioned = new List<(double Tip, double Width)>(FitStations);

            for (int station = 0; station < FitStations; station++)
            {
                // Empty stations are left out, so the profile may skip gaps.
                if (taken[station] == 0)
                    continue;

                double tip = low + (high - low) * station /
                    (FitStations - 1);

                sectioned.Add((tip, sum[station] / taken[station]));
            }

            if (sectioned.Count < 2)
                return null;

            // An end station close to the axis is a pole on it.
            for (int end = 0; end < 2; end++)
            {
                int at = end == 0 ? 0 : sectioned.Count - 1;

                // Snapping ends onto the axis closes a dome or sphere at its poles; with the
                // widest radius 10, an end of 1 or less becomes 0.
                if (sectioned[at].Width <= most * PoleShare)
                    sectioned[at] = (sectioned[at].Tip, 0.0);
            }

            var repaired = new List<Point3d>(sectioned.Count);

            foreach ((double tip, double width) in sectioned)
            {
                repaired.Add(centre + axial * tip + across * width);
            }

            if (repaired.Count < 2)
                return null;

            var polyline = new Polyline(repaired).ToPolylineCurve();

            return polyline != null &&
                polyline.GetLength() > RhinoMath.ZeroTolerance ?
                polyline : null;
        }

        /// <summary>True when the radius sampled along the profile
        /// varies by more than RadiusVariesShare of the widest.</summary>
        public static bool RadiusVaries(Revolved revolved)
        {
            if (!revolved.IsValid)
                return false;

            Interval domain = revolved.Profile.Domain;
            double least = double.MaxValue;
            double widest = 0.0;

            for (int i = 0; i < RadiusSamples; i++)
            {
                Point3d point = revolved.Profile.PointAt(
                    domain.ParameterAt(i / (double)(RadiusSamples - 1)));

                double radius = Radius(point, revolved.Axis);

                if (radius < least) least = radius;
                if (radius > widest) widest = radius;
            }

            // A profile lying on the axis never counts as varying.
            return widest > RhinoMath.ZeroTolerance &&
                widest - least > widest * RadiusVariesShare;
        }

        // An even grid of points over the surface's domain.
        private static List<Point3d> Sample(Surface surface)
        {
            var points = new List<Point3d>(FitSamples * FitSamples);

            Interval uDomain = surface.Domain(0);
            Interval vDomain = surface.Domain(1);

            for (int u = 0; u < FitSamples; u++)
            {
                for (int v = 0; v < FitSamples; v++)
                {
                    Point3d point = surface.PointAt(
                        uDomain.ParameterAt(u / (double)(FitSamples - 1)),
                        vDomain.ParameterAt(v / (double)(FitSamples - 1)));

                    if (point.IsValid)
                        points.Add(point);
                }
            }

            return points;
        }

        /// <summary>
        /// The principal axes of the points through their centre,
        /// the one with the largest moment first.
        /// </summary>
        private static bool Principals(List<Point3d> points,
            out Point3d centre, out Vector3d[] directions)
        {
            centre = Point3d.Unset;
            directions = null;

            if (points == null || points.Count < 4)
                return false;

            double x = 0.0, y = 0.0, z = 0.0;

            foreach (Point3d point in points)
            {
                x += point.X;
                y += point.Y;
                z += point.Z;
            }

            centre = new Point3d(x / points.Count, y / points.Count,
                z / points.Count);

            // The second moments about the centre.
            double xx = 0.0, xy = 0.0, xz = 0.0;
            double yy = 0.0, yz = 0.0, zz = 0.0;

            foreach (Point3d point in points)
            {
                double px = point.X - centre.X;
                double py = point.Y - centre.Y;
                double pz = point.Z - centre.Z;

                xx += px * px;
                xy += px * py;
                xz += px * pz;
                yy += py * py;
                yz += py * pz;
                zz += pz * pz;
            }

            // Jacobi rotations diagonalise the symmetric moment
            // matrix; the accumulated rotations hold its eigenvectors
            // as columns.
            double[,] m =
            {
                { xx, xy, xz },
                { xy, yy, yz },
                { xz, yz, zz }
            };

            var eigenvectors = new double[,]
            {
                { 1.0, 0.0, 0.0 },
                { 0.0, 1.0, 0.0 },
                { 0.0, 0.0, 1.0 }
            };

            // The pass limit reuses RadiusSamples, so at most 32 rotations are made before
            // stopping, converged or not.
            for (int pass = 0; pass < RadiusSamples; pass++)
            {
                int row = 0;
                int col = 1;
                double most = Math.Abs(m[0, 1]);

                if (Math.Abs(m[0, 2]) > most)
                {
                    most = Math.Abs(m[0, 2]);
                    row = 0;
                    col = 2;
                }

                if (Math.Abs(m[1, 2]) > most)
                {
                    most = Math.Abs(m[1, 2]);
                    row = 1;
                    col = 2;
                }

                // Off-diagonal terms this small mean the matrix is diagonal already.
                if (most <= 1e-12)
                    break;

                // The angle that zeroes the chosen off-diagonal term.
                double turn = 0.5 * Math.Atan2(2.0 * m[row, col],
                    m[col, col] - m[row, row]);

                double cos = Math.Cos(turn);
                double sin = Math.Sin(turn);

                for (int k = 0; k < 3; k++)
                {
                    double mi = m[k, row];
                    double mj = m[k, col];

                    m[k, row] = cos * mi - sin * mj;
                    m[k, col] = sin * mi + cos * mj;
                }

                for (int k = 0; k < 3; k++)
                {
                    double ri = m[row, k];
                    double rj = m[col, k];

                    m[row, k] = cos * ri - sin * rj;
                    m[col, k] = sin * ri + cos * rj;
                }

                for (int k = 0; k < 3; k++)
                {
                    double vik = eigenvectors[k, row];
                    double vjk = eigenvectors[k, col];
                    
                    eigenvectors[k, row] = cos * vik - sin * vjk;
                    eigenvectors[k, col] = sin * vik + cos * vjk;
                }
            }

            var ranked = new List<(double Moment, Vector3d Direction)>(3);

            for (int i = 0; i < 3; i++)
            {
                var direction = new Vector3d(eigenvectors[0, i], eigenvectors[1, i], eigenvectors[2, i]);

                if (direction.Unitize())
                    ranked.Add((m[i, i], direction));
            }

            if (ranked.Count == 0)
                return false;

            // Sorted by diagonal moment, largest first, so the axis tried first is the one along
            // which the points spread most.
            ranked.Sort((one, other) => other.Moment.CompareTo(one.Moment));
            
            directions = new Vector3d[ranked.Count];
            
            for (int i = 0; i < ranked.Count; i++)
                directions[i] = ranked[i].Direction;

            return true;
        }

        /// <summary>The distance of a point from the axis's infinite
        /// line.</summary>
        private static double Radius(Point3d point, Line axis)
        {
            // The line is taken as infinite so points past the axis ends still measure their true
            // radius.
            return axis.ClosestPoint(point, false).DistanceTo(point);
        }

        /// <summary>The widest the profile stands off the axis, over
        /// RadiusSamples samples of its domain.</summary>
        private static double Radius(Curve profile, Line axis)
        {
            Interval domain = profile.Domain;
            double widest = 0.0;

            for (int i = 0; i < RadiusSamples; i++)
            {
                double radius = Radius(profile.PointAt(
                    domain.ParameterAt(i / (double)(RadiusSamples - 1))), axis);

                if (radius > widest)
                    widest = radius;
            }

            return widest;
        }
    }
}
