using System;
using System.Collections.Generic;

namespace CrowdControl.Arrangement
{
    /// <summary>
    /// One arrangement per point set, assembled from an independent
    /// <see cref="ArrangementPattern"/> and <see cref="ArrangementFit"/>, plus the labels
    /// the windows show for them and the reading of keys saved by earlier builds.
    /// </summary>
    public static class ArrangementChoice
    {
        /// <summary>
        /// Every value other than Grid, Brick and Random is labelled Hex.
        /// </summary>
        public static string PatternLabel(ArrangementPattern p, bool verbose = false) => p switch
        {
            ArrangementPattern.Grid   => verbose ? "Grid (rows aligned)"  : "Grid",
            ArrangementPattern.Brick  => verbose ? "Brick (running bond)" : "Brick",
            ArrangementPattern.Random => verbose ? "Random (no order)"    : "Random",
            _ /* Hex */               => verbose ? "Hex (densest)"        : "Hex",
        };

        /// <summary>
        /// Every value other than Wrapped and Uv is labelled Flat.
        /// </summary>
        public static string FitLabel(ArrangementFit f, bool verbose = false) => f switch
        {
            ArrangementFit.Wrapped => verbose ? "Wrapped (doubly curved)"      : "Wrapped",
            ArrangementFit.Uv      => verbose ? "UV (follows texture mapping)" : "UV",
            _ /* Flat */           => verbose ? "Flat (projected)"             : "Flat",
        };

        public static bool IsUv(ArrangementFit f) => f == ArrangementFit.Uv;

        /// <summary>Orderly vs irregular, for the pattern popup's division.</summary>
        public static int PatternGroup(ArrangementPattern p)
            => p == ArrangementPattern.Random ? 1 : 0;

        /// <summary>
        /// Without a whole-base flag, this returns the same list as the three-argument overload.
        /// </summary>
        public static IReadOnlyList<ArrangementPattern> PatternsFor(bool threeD)
            => PatternsFor(threeD, false);

        /// <summary>The patterns a window offers. Every pattern is available in every context.</summary>
        public static IReadOnlyList<ArrangementPattern> PatternsFor(bool threeD, bool wholeBase)
            => new List<ArrangementPattern>
            {
                ArrangementPattern.Hex, ArrangementPattern.Grid, ArrangementPattern.Brick, ArrangementPattern.Random,
            };

        public static IReadOnlyList<ArrangementFit> FitsFor(ArrangementPattern p, bool threeD)
            => FitsFor(p, threeD, false);

        /// <summary>
        /// The order of each returned array is the order in which the fits are offered.
        /// </summary>
        public static IReadOnlyList<ArrangementFit> FitsFor(
            ArrangementPattern p, bool threeD, bool wholeBase)
        {
            // Random takes no fit, so it gets an empty list.
            if (!TakesFit(p)) return Array.Empty<ArrangementFit>();
            if (wholeBase)
                // Covering a whole base object's surface only makes sense on the surface.
                return new[] { ArrangementFit.Wrapped, ArrangementFit.Uv };
            // A 2D context has no surface to wrap or map, so only Flat is offered.
            if (!threeD) return new[] { ArrangementFit.Flat };
            return new[] { ArrangementFit.Flat, ArrangementFit.Wrapped, ArrangementFit.Uv };
        }

        /// <summary>Random has no fit.</summary>
        public static bool TakesFit(ArrangementPattern p)
            => p != ArrangementPattern.Random;

        /// <summary>
        /// Build the arrangement for a (pattern, fit) pair: Random goes to
        /// <see cref="SurfaceArrangement"/>, UV to <see cref="UvArrangement"/>, Wrapped to
        /// <see cref="RowArrangement"/> and Flat to <see cref="PackArrangement"/>.
        /// </summary>
        public static IArrangement Resolve(ArrangementPattern p, ArrangementFit f)
        {
            // For Random the fit is ignored entirely.
            if (p == ArrangementPattern.Random) return new SurfaceArrangement();
            var pm = ToPackMode(p);
            // Uv is checked before Wrapped; any fit that is neither gives a PackArrangement.
            if (IsUv(f)) return new UvArrangement(pm);
            return f == ArrangementFit.Wrapped ? (IArrangement)new RowArrangement(pm) : new PackArrangement(pm);
        }

        /// <summary>
        /// The keys an earlier build persisted, kept readable so saved settings migrate
        /// rather than silently revert to the default.
        /// </summary>
        public static bool TryFromKey(string key, out ArrangementPattern pattern, out ArrangementFit fit)
        {
            // These defaults are what the caller receives whenever false is returned.
            pattern = ArrangementPattern.Hex;
            fit     = ArrangementFit.Flat;
            if (string.IsNullOrWhiteSpace(key)) return false;

            // "Surface" is the older key for the random arrangement.
            if (key.Equals("Surface", StringComparison.OrdinalIgnoreCase))
            { pattern = ArrangementPattern.Random; return true; }

            var colon = key.IndexOf(':');
            // A key with no colon, or one starting with a colon, is not recognised.
            if (colon <= 0) return false;
            var source = key.Substring(0, colon);
            var rest   = key.Substring(colon + 1);

            if (source.Equals("Pack", StringComparison.OrdinalIgnoreCase)) fit = ArrangementFit.Flat;
            else if (source.Equals("Rows", StringComparison.OrdinalIgnoreCase)) fit = ArrangementFit.Wrapped;
            else if (source.Equals("UV", StringComparison.OrdinalIgnoreCase))
            {
                fit = ArrangementFit.Uv;
                // "UV:Flat:hex" — the fit part precedes the layout.
                var fitEnd = rest.IndexOf(':');
                // "UV:Flat:hex" leaves "hex", while "UV:hex" is kept as it is.
                if (fitEnd > 0) rest = rest.Substring(fitEnd + 1);
            }
            else return false;

            // Enum.TryParse also accepts numeric text, so "Pack:1" parses as whichever PackMode
            // has that value.
            if (!Enum.TryParse(rest, ignoreCase: true, out PackMode m)) return false;
            pattern = FromPackMode(m);
            return true;
        }

        /// <summary>
        /// Every mode other than Grid and Brick maps to Hex.
        /// </summary>
        public static ArrangementPattern FromPackMode(PackMode m) => m switch
        {
            PackMode.Grid  => ArrangementPattern.Grid,
            PackMode.Brick => ArrangementPattern.Brick,
            _              => ArrangementPattern.Hex,
        };

        /// <summary>
        /// Random also maps to Hex here; Resolve handles Random before calling this.
        /// </summary>
        public static PackMode ToPackMode(ArrangementPattern p) => p switch
        {
            ArrangementPattern.Grid  => PackMode.Grid,
            ArrangementPattern.Brick => PackMode.Brick,
            _                        => PackMode.Hex,
        };
    }
}
