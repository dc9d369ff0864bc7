using System;
using System.Collections.Generic;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace CrowdControl.Population
{
    /// <summary>Populate options.</summary>
    public sealed class PopulateOptions
    {
        /// <summary>Spacing x.</summary>
        public double SpacingX { get; set; }

        /// <summary>Spacing y.</summary>
        public double SpacingY { get; set; }

        /// <summary>How members are turned.</summary>
        public CrowdControl.Arrangement.RotationMode Rotation { get; set; }

        /// <summary>Gets or sets the rotation angle.</summary>
        public double RotationAngle { get; set; }

        /// <summary>Gets or sets the seed.</summary>
        public int Seed { get; set; }

        /// <summary>Gets or sets a value indicating whether fill gaps.</summary>
        public bool FillGaps { get; set; }

        /// <summary>Gets or sets a value indicating whether size to fit.</summary>
        public bool SizeToFit { get; set; }

        /// <summary>Gets or sets the scale.</summary>
        public double Scale { get; set; } = 1.0;

        // -------------------------------------------------------------------------------------------
        // Attractors

        /// <summary>Gets or sets the attractors.</summary>
        public IReadOnlyList<GeometryBase> Attractors { get; set; }

        /// <summary>attractor scale x.</summary>
        public double AttractorScaleX { get; set; }

        /// <summary>attractor scale y.</summary>
        public double AttractorScaleY { get; set; }

        /// <summary>Attractor scale z.</summary>
        public double AttractorScaleZ { get; set; }

        /// <summary>Gets or sets the attractor reach.</summary>
        public double AttractorReach { get; set; }

        // -------------------------------------------------------------------------------------------
        // Deformation / surface

        /// <summary>Gets or sets a value indicating whether deform.</summary>
        public bool Deform { get; set; }

        /// <summary>Wrap tolerance.</summary>
        public double WrapTolerance { get; set; }

        /// <summary>Gets or sets the base.</summary>
        public CrowdControl.Arrangement.BaseSurface Base { get; set; }

        /// <summary>Gets or sets a value indicating whether whole base.</summary>
        public bool WholeBase { get; set; }

        /// <summary>Gets or sets a value indicating whether keep inside.</summary>
        public bool KeepInside { get; set; } = true;

        /// <summary>Gets or sets the region faces.</summary>
        public IReadOnlyCollection<int> RegionFaces { get; set; }

        /// <summary>Gets or sets the region id.</summary>
        public Guid RegionId { get; set; }

        /// <summary>Gets or sets the row direction.</summary>
        public Vector3d RowDirection { get; set; } = Vector3d.Unset;

        /// <summary>Gets or sets the guide curve.</summary>
        public Curve GuideCurve { get; set; }

        /// <summary>Use surface uv.</summary>
        public bool UseSurfaceUv { get; set; }

        /// <summary>Gets or sets the order.</summary>
        public double Order { get; set; } = 1.0;

        // -------------------------------------------------------------------------------------------
        // Outside / replacement

        /// <summary>Gets or sets the offset.</summary>
        public double Offset { get; set; }

        /// <summary>Gets or sets the depth.</summary>
        public double Depth { get; set; }

        /// <summary>Gets or sets the crowd id.</summary>
        public Guid CrowdId { get; set; }

        /// <summary>Gets or sets the replace.</summary>
        public IReadOnlyList<Guid> Replace { get; set; }

        /// <summary>Gets or sets the region seed.</summary>
        public Point3d RegionSeed { get; set; } = Point3d.Unset;

        // -------------------------------------------------------------------------------------------
        // Progress

        /// <summary>Gets or sets the progress.</summary>
        public Action<string, double> Progress { get; set; }

        /// <summary>Gets or sets the cancelled.</summary>
        public Func<bool> Cancelled { get; set; }
    }

    /// <summary>Populate result.</summary>
    public readonly struct PopulateResult
    {
        /// <summary>Initializes a new instance of the <see cref="PopulateResult"/> struct.</summary>
        public PopulateResult(int count, string error, IReadOnlyList<Guid> ids = null, Guid crowdId = default,
            bool cancelled = false, int torn = 0, double distortion = 0, bool banded = false)
        {
            Count = count;
            Error = error;
            // Missing ids become an empty array, so Ids is never null.
            Ids = ids ?? Array.Empty<Guid>();
            CrowdId = crowdId;
            // A cancelled result can still carry no error, so Ok alone does not mean members were
            // made.
            Cancelled = cancelled;
            Torn = torn;
            Distortion = distortion;
            Banded = banded;
        }

        /// <summary>Gets a value indicating whether cancelled.</summary>
        public bool Cancelled { get; }

        /// <summary>Gets a value indicating whether ok.</summary>
        public bool Ok => Error == null;

        /// <summary>Count.</summary>
        public int Count { get; }
        /// <summary>Error.</summary>
        public string Error { get; }
        /// <summary>Ids.</summary>
        public IReadOnlyList<Guid> Ids { get; }
        /// <summary>Crowd id.</summary>
        public Guid CrowdId { get; }
        /// <summary>Torn.</summary>
        public int Torn { get; }
        /// <summary>Distortion.</summary>
        public double Distortion { get; }
        /// <summary>Banded.</summary>
        public bool Banded { get; }

        /// <summary>Gets failure.</summary>
        public static PopulateResult Fail(string error) => new PopulateResult(0, error);
    }
}
