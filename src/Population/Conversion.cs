namespace CrowdControl.Population
{
  /// <summary>What a member's geometry had to become so the deform could bend it.</summary>
  public enum Conversion
  {
    None = 0,
    /// <summary>An extrusion became a polysurface.</summary>
    Polysurfaces,
    /// <summary>The geometry was not morphable and was meshed.</summary>
    Meshes,
    /// <summary>A polysurface with a pole was meshed.</summary>
    MeshesForPole,
  }
}
