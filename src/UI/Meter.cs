using System;

using Rhino;
using Rhino.UI;

namespace CrowdControl.UI
{
  /// <summary>
  /// A progress meter on Rhino's status bar, for long operations. Nested meters share the outermost one.
  /// </summary>
  public sealed class Meter : IDisposable
  {
    const int Steps = 100;

    readonly bool _mine;
    /// <summary>
    /// The count is static, so it is shared by every meter and not thread-safe; meters are meant to
    /// be opened and closed in nested order on one thread.
    /// </summary>
    static int _depth;

    public Meter(string label)
    {
      // Only the outermost meter shows and hides the bar; inner ones report into it.
      _mine = _depth == 0;
      _depth++;
      if (!_mine) { return; }

      try { StatusBar.ShowProgressMeter(0, Steps, label ?? "Working", true, true); }
      catch { }
    }

    /// <summary>Reports progress <paramref name="fraction"/> of the way through a metered stage.</summary>
    public static void Show(string stage, double fraction)
    {
      // Progress reported with no meter open is ignored.
      if (_depth == 0) { return; }

      // The fraction is held to 0..1 before scaling: for example 0.456 becomes step 46 of 100, and
      // 1.7 becomes 100.
      int step = (int)Math.Round(Math.Max(0.0, Math.Min(1.0, fraction)) * Steps);
      try
      {
        StatusBar.UpdateProgressMeter(step, true);
        if (!string.IsNullOrEmpty(stage)) { StatusBar.SetMessagePane(stage); }
        // Lets Rhino pump messages, so the bar repaints and an Esc press can get through during
        // the loop.
        RhinoApp.Wait();
      }
      catch { }
    }

    public void Dispose()
    {
      // The count cannot go below zero, even when a meter is disposed twice.
      _depth = Math.Max(0, _depth - 1);
      if (!_mine) { return; }

      try
      {
        StatusBar.HideProgressMeter();
        StatusBar.ClearMessagePane();
      }
      catch { }
    }
  }
}
