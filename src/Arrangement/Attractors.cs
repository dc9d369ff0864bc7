using System.Globalization;
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;

namespace CrowdControl.Arrangement;

public readonly struct AttractorRef : IEquatable<AttractorRef>
{
    /// <summary>A whole object; its points or its curve are what pulls.</summary>
    public AttractorRef(Guid id) : this(id, ComponentIndexType.InvalidType, -1) { }

    /// <summary>
    /// One boundary edge of an object (for example <see cref="ComponentIndexType.BrepEdge"/>,
    /// <see cref="ComponentIndexType.MeshBoundary"/> or <see cref="ComponentIndexType.PolylineSegment"/>),
    /// so a tile pulls toward just that edge.
    /// </summary>
    public AttractorRef(Guid id, ComponentIndexType kind, int index)
    {
        Id = id;
        Kind = kind;
        Index = index;
    }

    public Guid Id { get; }
    public ComponentIndexType Kind { get; }
    public int Index { get; }
    /// <summary>
    /// Both parts must be set for an edge, so the one-argument constructor, with its -1 index and
    /// invalid kind, always means the whole object.
    /// </summary>
    public bool IsEdge => Index >= 0 && Kind != ComponentIndexType.InvalidType;
    public ComponentIndex Component => new(Kind, Index);

    /// <summary>The geometry or boundary edge this refers to, or null when the object is gone or the edge no longer exists.</summary>
    public GeometryBase? Resolve(RhinoDoc doc)
    {
        if (doc is null || Id == Guid.Empty) return null;
        var geometry = doc.Objects.FindId(Id)?.Geometry;
        if (geometry is null) return null;

        if (IsEdge) return EdgeCurves.For(geometry, Component);
        return Attractors.Accepts(geometry) ? geometry : null;   // a surface as a whole pulls on nothing (see Attractors.Accepts)
    }

    /// <summary>
    /// The index is written with invariant culture so that TryParse reads it back the same way on
    /// any machine.
    /// </summary>
    public string ToToken()
        => IsEdge ? $"{Id}:{Kind}:{Index.ToString(CultureInfo.InvariantCulture)}" : Id.ToString();

    /// <summary>Accepts either a bare GUID or a GUID with an edge suffix.</summary>
    public static bool TryParse(string? token, out AttractorRef reference)
    {
        reference = default;
        if (string.IsNullOrWhiteSpace(token)) return false;

        var piece = token.Split(':');
        // An empty GUID never forms a valid reference, so a token carrying one is rejected.
        if (!Guid.TryParse(piece[0], out var id) || id == Guid.Empty) return false;

        // A token with fewer than three pieces is read as a whole object, so "guid:kind" without
        // an index falls back to the bare GUID rather than failing.
        if (piece.Length < 3)
        {
            reference = new AttractorRef(id);
            return true;
        }

        if (!Enum.TryParse(piece[1], out ComponentIndexType kind)) return false;
        if (!int.TryParse(piece[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var index)) return false;

        reference = new AttractorRef(id, kind, index);
        return true;
    }

    public bool Equals(AttractorRef other)
        => Id == other.Id && Kind == other.Kind && Index == other.Index;

    public override bool Equals(object? obj)
        => obj is AttractorRef other && Equals(other);

    /// <summary>
    /// Combines all three fields, matching Equals, so the same object referenced as a whole and as
    /// an edge hashes apart.
    /// </summary>
    public override int GetHashCode()
        => unchecked((Id.GetHashCode() * 397 ^ (int)Kind) * 397 ^ Index);

    public override string ToString() => ToToken();
}

/// <summary>
/// A gathered set of attractors, ready to bend a tiling. Points are kept as points and curves as polylines, so the grammar
/// only ever asks one question: "how strongly does this feature pull here?"
/// </summary>
/// <remarks>
/// Holding every attractor as one flat set means the grammar never loops attractors itself — it asks <see cref="Ease"/> once
/// and gets the strongest pull there, linear in the set's size.
///
/// The result is used as a factor on a tile's authored size, kept inside a fixed band, and the pull fades to nothing with
/// distance.
/// </remarks>
public sealed class Attractors
{
    /// <summary>
    /// Fraction of a curve's length used as the tolerance when the curve is turned into a polyline.
    /// </summary>
    private const double CurveTolerance = 0.01;

    public static Attractors? From(IEnumerable<GeometryBase> geometry, double reach)
    {
        // A reach of zero or less would make Pull divide by zero, so no set is built for it.
        if (geometry is null || reach <= 1e-12) return null;

        var attractors = new Attractors(reach);
        foreach (var item in geometry)
            if (item is not null) attractors.Take(item);

        // An empty set is returned as null, so callers can skip the attractor step entirely.
        return attractors._points.Count == 0 && attractors._lines.Count == 0 ? null : attractors;
    }

    private readonly double _reach;
    private readonly List<Point3d> _points = new();
    private readonly List<Polyline> _lines = new();

    private Attractors(double reach) => _reach = reach;

    /// <summary>
    /// What an attractor input may be: points, point clouds, or curves (any boundary edge a surface is asked for becomes one of
    /// these by <c>EdgeCurves</c>). A whole surface or a mesh pulls on nothing.
    /// </summary>
    public static bool Accepts(GeometryBase? geometry)
        => geometry is Point or PointCloud or Curve;

    /// <summary>Points keep their points; a curve is taken as a polyline, or as its start point when it is degenerate.</summary>
    private void Take(GeometryBase geometry)
    {
        if (geometry is Point point)
        {
            _points.Add(point.Location);
            return;
        }

        if (geometry is PointCloud cloud)
        {
            foreach (var item in cloud) _points.Add(item.Location);
            return;
        }

        if (geometry is Curve curve)
        {
            var length = curve.GetLength();
            // A curve of near-zero length cannot be split into a polyline, so it pulls like a
            // single point.
            if (length <= 1e-9)
            {
                _points.Add(curve.PointAtStart);
                return;
            }
            // The tolerance grows with the curve, so a curve of length 200 is split to within 2
            // units. A result with fewer than two vertices is kept as its start point instead of
            // being dropped.
            if (curve.ToPolyline(length * CurveTolerance, 0, 0, 0)?.ToPolyline() is { Count: >= 2 } polyline)
                _lines.Add(polyline);
            else
                _points.Add(curve.PointAtStart);
        }
    }

    public int Count => _points.Count + _lines.Count;

    /// <summary>
    /// How strongly the nearest attractor wants it: 1 at the feature, fading to 0 at the reach. The <i>strongest</i> one wins;
    /// the pulls of several attractors are not added up.
    /// </summary>
    public double Ease(Point3d at)
    {
        var strongest = 0d;
        foreach (var point in _points)
        {
            // Ease keeps the strongest single pull, so two attractors that overlap never push it
            // above 1.
            var e = Pull(point.DistanceTo(at));
            if (e > strongest) strongest = e;
        }
        foreach (var line in _lines)
        {
            var e = Pull(line.ClosestPoint(at).DistanceTo(at));
            if (e > strongest) strongest = e;
        }
        return strongest;
    }

    /// <summary>Lower and upper bound of the factor a tile can be scaled by.</summary>
    private const double SmallestFactor = 0.02;
    private const double LargestFactor = 50.0;

    /// <summary>
    /// The factor a tile is scaled by when an attractor is near it. 1 is unchanged.
    ///
    /// Moves from 1 toward <paramref name="wanted"/> as <paramref name="ease"/> goes from 0 to 1, kept between
    /// the smallest and largest factor.
    /// </summary>
    public static double Factor(double wanted, double ease)
    {
        // A zero or negative wanted size, or one equal to 1, leaves the tile unchanged whatever
        // the ease is.
        if (wanted <= 0 || Math.Abs(wanted - 1) <= 1e-9) return 1;
        // Linear blend from 1 toward wanted. For example, wanted 3 at ease 0.5 gives 2, and wanted
        // 0.5 at ease 0.5 gives 0.75.
        var factor = 1 + (wanted - 1) * ease;
        // The clamp only matters when wanted itself lies outside 0.02 to 50, because ease stays
        // within 0 to 1.
        return Math.Max(SmallestFactor, Math.Min(LargestFactor, factor));
    }

    /// <summary>Whether a setting actually does something: 1 means "leave the grammar alone".</summary>
    public static bool Bites(double wanted)
        => wanted > 0 && Math.Abs(wanted - 1) > 1e-9;

    /// <summary>Pull is 1 right at the feature and 0 at the reach, with zero slope at both.</summary>
    private double Pull(double distance)
    {
        // At or beyond the reach there is no pull at all, which also keeps t from going above 1.
        if (distance >= _reach) return 0;
        var t = distance <= 0 ? 0 : distance / _reach;
        // Smoothstep falloff turned around: with t = distance / reach, the result is 1 - t²(3 -
        // 2t). At t = 0.5 this gives 0.5, and at t = 0.25 it gives 0.84375.
        return 1 - t * t * (3 - 2 * t);
    }
}
