using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace CrowdControl.Arrangement;

/// <summary>
/// Points bucketed into cubic cells of a fixed size, for neighbour queries within a radius
/// no larger than that size.
/// </summary>
internal sealed class SpatialHash
{
    private readonly double _cell;
    private readonly Dictionary<(int, int, int), List<Entry>> _buckets = new();

    public SpatialHash(double cell)
    {
        // A zero, negative or tiny cell would make the floor keys overflow or explode in count, so
        // it falls back to 1.
        _cell = cell > 1e-9 ? cell : 1.0;
    }

    /// <summary>
    /// Floor rather than truncation, so points either side of zero land in different cells.
    /// Example: with a cell of 2, X of -0.5 goes to cell -1, not 0.
    /// </summary>
    private (int, int, int) KeyOf(Point3d p) =>
        ((int)Math.Floor(p.X / _cell), (int)Math.Floor(p.Y / _cell), (int)Math.Floor(p.Z / _cell));

    /// <summary>Adds a point without an index; it counts as a neighbour but is never listed by <see cref="Neighbours"/>.</summary>
    public void Add(Point3d p) => Add(p, -1);

    public void Add(Point3d p, int index)
    {
        var key = KeyOf(p);
        if (!_buckets.TryGetValue(key, out var bucket))
            _buckets[key] = bucket = new List<Entry>();
        bucket.Add(new Entry(p, index));
    }

    /// <summary>Whether any stored point lies closer than <paramref name="radius"/>.</summary>
    public bool HasNeighbourWithin(Point3d p, double radius)
    {
        var limit = radius * radius;
        foreach (var entry in Nearby(p))
        {
            // Strictly closer: a point exactly at the radius is not a neighbour.
            if (p.DistanceToSquared(entry.Point) < limit)
                return true;
        }
        return false;
    }

    /// <summary>Whether a stored point with a different index lies closer than <paramref name="radius"/>.</summary>
    public bool HasForeignNeighbourWithin(Point3d p, double radius, int index)
    {
        var limit = radius * radius;
        foreach (var entry in Nearby(p))
        {
            // Points sharing the query index are skipped, so a point can be tested against a hash
            // that already holds itself.
            if (entry.Index != index && p.DistanceToSquared(entry.Point) < limit)
                return true;
        }
        return false;
    }

    /// <summary>Adds the index of every indexed point closer than <paramref name="radius"/> to <paramref name="into"/>.</summary>
    public void Neighbours(Point3d p, double radius, List<int> into)
    {
        var limit = radius * radius;
        foreach (var entry in Nearby(p))
        {
            // Unindexed points, stored with -1, are excluded here but still block
            // HasNeighbourWithin.
            if (entry.Index >= 0 && p.DistanceToSquared(entry.Point) < limit)
                into.Add(entry.Index);
        }
    }

    /// <summary>Every stored point in the cell of <paramref name="p"/> and the 26 cells around it.</summary>
    private IEnumerable<Entry> Nearby(Point3d p)
    {
        var (x, y, z) = KeyOf(p);
        // Scanning one cell each way is enough only while the radius is at most the cell size; a
        // larger radius would miss points.
        for (var dx = -1; dx <= 1; dx++)
        {
            for (var dy = -1; dy <= 1; dy++)
            {
                for (var dz = -1; dz <= 1; dz++)
                {
                    if (!_buckets.TryGetValue((x + dx, y + dy, z + dz), out var bucket))
                        continue;
                    foreach (var entry in bucket)
                        yield return entry;
                }
            }
        }
    }

    private readonly struct Entry
    {
        public Entry(Point3d point, int index)
        {
            Point = point;
            Index = index;
        }

        public Point3d Point { get; }

        public int Index { get; }
    }
}
