/*
 * Checks ArrangementChoice on its own, with no document: which patterns and fits it offers for a
 * region kind, which engine a pattern and fit pair resolves to, and that the key of every resolved
 * engine parses back to its pair.
 */
using CrowdControl.Arrangement;
using Xunit;

namespace CrowdControl.Tests;

public class ArrangementChoiceTests
{
    [Fact]
    public void EachRegionKindIsOfferedItsFits()
    {
        // Assert.Equal on sequences compares order as well as content, so this pins the order Hex,
        // Grid, Brick, Random.
        Assert.Equal(new[] { ArrangementPattern.Hex, ArrangementPattern.Grid, ArrangementPattern.Brick, ArrangementPattern.Random },
            ArrangementChoice.PatternsFor(true, true));
        Assert.Equal(new[] { ArrangementFit.Flat }, ArrangementChoice.FitsFor(ArrangementPattern.Grid, threeD: false));
        Assert.Equal(new[] { ArrangementFit.Flat, ArrangementFit.Wrapped, ArrangementFit.Uv },
            ArrangementChoice.FitsFor(ArrangementPattern.Hex, threeD: true));
        // With wholeBase set, Flat drops out of the fits offered for Brick.
        Assert.Equal(new[] { ArrangementFit.Wrapped, ArrangementFit.Uv },
            ArrangementChoice.FitsFor(ArrangementPattern.Brick, true, wholeBase: true));
        // Random offers no fit at all, so its fit is never a user choice.
        Assert.Empty(ArrangementChoice.FitsFor(ArrangementPattern.Random, true));
    }

    [Fact]
    public void ResolveGivesTheEngineOfThePair()
    {
        Assert.IsType<PackArrangement>(ArrangementChoice.Resolve(ArrangementPattern.Grid, ArrangementFit.Flat));
        Assert.IsType<RowArrangement>(ArrangementChoice.Resolve(ArrangementPattern.Brick, ArrangementFit.Wrapped));
        Assert.IsType<UvArrangement>(ArrangementChoice.Resolve(ArrangementPattern.Hex, ArrangementFit.Uv));
        // Random resolves to SurfaceArrangement even when paired with Uv, not to the UvArrangement
        // that Hex with Uv gives.
        Assert.IsType<SurfaceArrangement>(ArrangementChoice.Resolve(ArrangementPattern.Random, ArrangementFit.Uv));
    }

    [Fact]
    public void EveryWrittenKeyReadsBack()
    {
        foreach (var pattern in new[] { ArrangementPattern.Hex, ArrangementPattern.Grid, ArrangementPattern.Brick, ArrangementPattern.Random })
            foreach (var fit in new[] { ArrangementFit.Flat, ArrangementFit.Wrapped, ArrangementFit.Uv })
            {
                // The loop covers all twelve pairs, four patterns by three fits.
                var key = ArrangementChoice.Resolve(pattern, fit).Key;
                Assert.True(ArrangementChoice.TryFromKey(key, out var p, out var f), key);
                Assert.Equal(pattern, p);
                // The fit read back for Random is not compared, since Random has no fit of its
                // own.
                if (pattern != ArrangementPattern.Random) Assert.Equal(fit, f);
            }
        // A key with an unknown pattern name fails, and so does a key with nothing before the
        // colon.
        Assert.False(ArrangementChoice.TryFromKey("Pack:Spiral", out _, out _));
        Assert.False(ArrangementChoice.TryFromKey(":Hex", out _, out _));
    }
}
