using CrowdControl.Arrangement;
using Rhino.Geometry;

namespace CrowdControl.Population;

/// <summary>
/// Morphs placed instances. Each instance gets its own <see cref="Fork"/>, aimed at its own
/// placement.
/// </summary>
public abstract class Wrap
{
  /// <summary>A copy for one instance.</summary>
  public abstract Wrap Fork();

  /// <summary>
  /// Aims the morph at one placement. Returns whether there is anything to morph. The build plane the
  /// instance stands on comes back through <paramref name="build"/>.
  /// </summary>
  public abstract bool Aim(Placement placement, out Plane build);

  /// <summary>Morphs the body and reports whether it succeeded.</summary>
  public abstract bool Morph(GeometryBase body);
}

/// <summary>
/// The surface wrap: a <see cref="SurfaceMorph"/> aimed at each placement's frame with a fixed depth.
/// </summary>
public sealed class SurfaceWrap : Wrap
{
  private readonly SurfaceMorph _morph;
  private readonly double _depth;

  public SurfaceWrap(SurfaceMorph morph, double depth)
  {
    _morph = morph;
    _depth = depth;
  }

  /// <summary>
  /// The morph is forked along with the wrap, so aiming one instance's copy never moves another
  /// instance's morph.
  /// </summary>
  public override Wrap Fork() => new SurfaceWrap(_morph.Fork(), _depth);

  public override bool Aim(Placement placement, out Plane build)
  {
    build = placement.Frame;
    // Aiming comes before the carry check, because what the morph carries depends on the frame and
    // depth just set.
    _morph.Aim(placement.Frame, _depth);
    return _morph.Carries();
  }

  public override bool Morph(GeometryBase body) => _morph.Morph(body);
}
