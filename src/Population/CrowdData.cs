using System;
using System.Collections.Generic;
using CrowdControl.Arrangement;
using Rhino.Geometry;

namespace CrowdControl.Population;

/// <summary>
/// All the data a crowd needs to be edited and rebuilt.
/// </summary>
public sealed class CrowdData
{
    public Guid CrowdId { get; set; }

    public string ItemKey { get; set; }
    public string ItemDisplay => CrowdControl.Library.LibraryManager.NameFromKey(ItemKey);

    public string ArrangementKey { get; set; }

    public PackMode Mode { get; set; }

    /// <summary>The interval between copies.</summary>
    public double SpacingX { get; set; }
    public double SpacingY { get; set; }

    public double Offset { get; set; }
    public double Depth { get; set; }
    public Curve GuideCurve { get; set; }

    /// <summary>
    /// The object the guide curve was, so the crowd can follow that object when it is moved.
    /// </summary>
    public Guid GuideId { get; set; }

    public RotationMode Rotation { get; set; }
    public double RotationAngle { get; set; }

    public bool FillGaps { get; set; }

    public bool SizeToFit { get; set; }

    public double AttractorReach { get; set; }

    public bool Deform { get; set; }

    public double WrapTolerance { get; set; }

    public double AttractorScaleX { get; set; }
    public double AttractorScaleY { get; set; }
    public double AttractorScaleZ { get; set; }

    /// <summary>
    /// Defaults are what a crowd takes when the stored data does not set a value.
    /// </summary>
    public bool AttractorLocked { get; set; } = true;

    public List<int> RegionFaces { get; set; } = new();

    /// <summary>
    /// Unset marks a point or direction not chosen yet, as opposed to the origin or a zero vector.
    /// </summary>
    public Point3d RegionSeed { get; set; } = Point3d.Unset;
    public Point3d ControlAnchor { get; set; } = Point3d.Unset;
    public Vector3d RowDirection { get; set; } = Vector3d.Unset;
    /// <summary>
    /// A factor where 1.0 leaves the article at its library size.
    /// </summary>
    public double Scale { get; set; } = 1.0;
    public Guid BaseId { get; set; }

    public Curve RegionCurve { get; set; }

    /// <summary>
    /// The region object the crowd is linked to, or empty when it has none.
    /// </summary>
    public System.Guid RegionId { get; set; }

    public bool WholeBase { get; set; }

    /// <summary>
    /// Whether the crowd has been left free of its base, so editing the base no longer
    /// re-places it.
    /// </summary>
    public bool RegionUnlinked { get; set; }

    /// <summary>The attractors the crowd answers to, kept in order.</summary>
    public List<AttractorRef> AttractorRefs { get; set; } = new();

    /// <summary>
    /// The seed the crowd was last laid out with.
    /// </summary>
    public int Seed { get; set; } = 1;

    public bool KeepInside { get; set; } = true;

    public double Order { get; set; } = 1.0;
}
