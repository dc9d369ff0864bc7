namespace CrowdControl.Arrangement
{
    /// <summary>
    /// The pattern the user picks. Every value is at least 0, because
    /// <c>(ArrangementPattern)(-1)</c> marks the separator row in the pattern list.
    /// </summary>
    public enum ArrangementPattern
    {
        /// <summary>Honeycomb, the densest.</summary>
        Hex,
        /// <summary>Rows aligned.</summary>
        Grid,
        /// <summary>Running bond.</summary>
        Brick,
        /// <summary>Irregular, laid by <see cref="SurfaceArrangement"/>; it takes no fit.</summary>
        Random,
    }

    /// <summary>How the pattern is laid on the base.</summary>
    public enum ArrangementFit
    {
        /// <summary>Projected onto the plane (<see cref="PackArrangement"/>).</summary>
        Flat,
        /// <summary>Following a doubly curved base (<see cref="RowArrangement"/>).</summary>
        Wrapped,
        /// <summary>Following the base's texture layout (<see cref="UvArrangement"/>).</summary>
        Uv,
    }

    /// <summary>
    /// The lattice of the three lattice engines. The names are stored in crowd records and in
    /// arrangement keys, so they must not change.
    /// </summary>
    public enum PackMode
    {
        Hex,
        Grid,
        Brick,
    }

    /// <summary>How members are turned: all by the fixed angle, or each at random.</summary>
    public enum RotationMode
    {
        Fixed,
        Random,
    }

    /// <summary>An engine that lays the placements of a crowd.</summary>
    public interface IArrangement
    {
        /// <summary>The stored id that <see cref="ArrangementChoice.TryFromKey"/> reads back.</summary>
        string Key { get; }

        /// <summary>A cheap upper estimate of how many members Generate would place.</summary>
        int EstimateCount(ArrangementInput input);

        /// <summary>The placements; never null, and empty when nothing fits.</summary>
        IReadOnlyList<Placement> Generate(ArrangementInput input);
    }
}
