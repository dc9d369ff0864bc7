using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace CrowdControl.Arrangement
{
    /// Evens out the spacing on the surface of grid spots laid in a drape's flat layout: where the
    /// layout is still stretched, neighbours the right distance apart in the layout are the wrong
    /// distance apart on the object, so each spot is nudged toward its neighbours' intended spacing.
    internal static class UvSettle
    {
        /// Spots closer than this many steps in the layout as laid are neighbours.
        private const double Reach = 1.5;

        /// How many rounds of nudges are made.
        private const int Sweeps = 8;

        /// The share of each round's averaged nudge that is applied.
        private const double Damping = 0.5;

        /// Moves the spots in place, each at most <paramref name="shift"/> from where it started and
        /// never off the layout; spots that do not map onto the surface stay where they are. The
        /// count and order of the list are kept.
        public static void Run(UvDrape drape, List<Point3d> spots, double step, double shift, double probe)
        {
            if (drape == null || spots == null || spots.Count < 2 || step <= 1e-12 || shift <= 0) return;

            int count = spots.Count;
            var start = spots.ToArray();
            var hash = new SpatialHash(Reach * step);
            for (int i = 0; i < count; i++) hash.Add(start[i], i);

            // Each pair's rest length is its distance in the layout as laid.
            var pairs = new List<(int a, int b, double rest)>();
            var near = new List<int>();
            for (int i = 0; i < count; i++)
            {
                near.Clear();
                hash.Neighbours(start[i], Reach * step, near);
                foreach (int j in near)
                    if (j > i) pairs.Add((i, j, start[i].DistanceTo(start[j])));
            }
            if (pairs.Count == 0) return;

            var world = new Point3d[count];
            var maps = new bool[count];
            var metric = new (double e, double f, double g)?[count];
            var push = new Vector3d[count];
            var pulls = new int[count];
            for (int sweep = 0; sweep < Sweeps; sweep++)
            {
                for (int i = 0; i < count; i++)
                {
                    maps[i] = drape.TryOnSurface(spots[i], out world[i]);
                    metric[i] = maps[i] && drape.TryMetric(spots[i], probe, out var e, out var f, out var g) ? (e, f, g) : null;
                    push[i] = Vector3d.Zero;
                    pulls[i] = 0;
                }

                foreach (var (a, b, rest) in pairs)
                {
                    if (!maps[a] || !maps[b]) continue;
                    var along = spots[b] - spots[a];
                    double length = along.Length;
                    if (length < 1e-12) continue;
                    along = along / length;

                    // How much longer the pair is on the surface than in the layout, from the local
                    // metric at both ends where it is known.
                    double stretch = (Stretch(metric[a], along) + Stretch(metric[b], along)) * 0.5;
                    if (stretch < 1e-12) stretch = world[a].DistanceTo(world[b]) / length;
                    if (stretch < 1e-12) continue;

                    // The surface length error, carried back into the layout and split between the ends.
                    double error = (world[a].DistanceTo(world[b]) - rest) / stretch * 0.5;
                    push[a] += along * error;
                    push[b] -= along * error;
                    pulls[a]++;
                    pulls[b]++;
                }

                for (int i = 0; i < count; i++)
                {
                    if (!maps[i] || pulls[i] == 0) continue;
                    var move = push[i] * (Damping / pulls[i]);
                    var target = new Point3d(spots[i].X + move.X, spots[i].Y + move.Y, 0);
                    var off = target - start[i];
                    if (off.Length > shift) target = start[i] + off * (shift / off.Length);
                    target = new Point3d(target.X, target.Y, 0);
                    if (drape.IsOnLayout(target)) spots[i] = target;
                }
            }
        }

        /// The surface length of a unit step along a direction of the layout, or 0 where unknown.
        private static double Stretch((double e, double f, double g)? metric, Vector3d along)
        {
            if (metric is not { } m) return 0;
            double squared = m.e * along.X * along.X + 2 * m.f * along.X * along.Y + m.g * along.Y * along.Y;
            return squared > 0 ? Math.Sqrt(squared) : 0;
        }
    }
}
