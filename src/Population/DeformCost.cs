using Rhino.Geometry;
using Rhino.UI;

namespace CrowdControl.Population
{
  /// <summary>
  /// The expected cost of a deformation run: the milliseconds one member takes, multiplied up
  /// by the number of members to give seconds.
  /// </summary>
  public sealed class DeformCost
  {
    public int Members { get; set; }
    public double Each { get; set; }   // milliseconds one member costs
    public int Threads { get; set; }
    public double Tolerance { get; set; }
    /// <summary>
    /// For example, 120 members at 25 ms each give 3 seconds.
    /// </summary>
    public double Seconds(int members) => members * Each / 1000.0;

    public Conversion Converted { get; set; }

    public string Spell(int members)
    {
      double s = Seconds(members);
      // 0.5 s reads "under a second", 1.2 s reads "about 1 second", 45 s reads "about 45 seconds",
      // and 150 s reads "about 2.5 minutes".
      return s < 1 ? "under a second" : s < 90 ? $"about {s:0} second{(s < 1.5 ? "" : "s")}" : $"about {s / 60:0.#} minutes";
    }
  }
}
