using System;
using Rhino;
using Rhino.Commands;

namespace CrowdControl.UI
{
  /// <summary>
  /// One place that knows when Rhino has finished starting, so the panel's spinners can turn into
  /// fields without each of them opening its own Rhino.Idle subscription.
  ///
  /// Quiescence is not reliable on its own: some plug-ins leave Idle firing forever. So alongside
  /// what Rhino says it is doing, a short quiet period - 1.5s since the first Idle - tips the
  /// announcement over.
  /// </summary>
  internal static class AppReady
  {
    private static bool _ready;
    private static long _firstIdle = -1;
    private const long IdleQuietMs = 1500;

    public static bool Yes => _ready;

    public static event EventHandler Ready;

    public static void Watch()
    {
      try
      {
        // Already inside a command means the host is up, so it is announced at once.
        if (Command.InCommand())
        {
          Announce();
          return;
        }
        // Whichever comes first, Initialized or the quiet period, announces; Announce ignores the
        // second.
        RhinoApp.Initialized += (s, e) => Announce();
        RhinoApp.Idle += OnIdle;
      }
      catch
      {
        // Shouldn't happen off the host, but better a spinner-based panel than a dead one.
        Announce();
      }
    }

    private static void OnIdle(object sender, EventArgs e)
    {
      var now = Environment.TickCount64;
      // The first Idle only starts the clock; readiness needs a later Idle at least IdleQuietMs
      // after it.
      if (_firstIdle < 0)
      {
        _firstIdle = now;
        return;
      }
      // TickCount64 does not wrap, so the difference stays valid however long the session runs.
      if (now - _firstIdle >= IdleQuietMs)
      {
        Announce();
      }
    }

    /// <summary>For the moments when waiting longer is the wrong choice - shutdown.</summary>
    public static void Force() => Announce();

    private static void Announce()
    {
      // Guarded so Ready fires at most once, whichever source arrives first.
      if (_ready) return;
      _ready = true;
      // Unsubscribing here ends the Idle cost once ready; subscriber exceptions are swallowed so
      // one failing listener cannot stop the others being marked ready.
      try { RhinoApp.Idle -= OnIdle; } catch { }
      try { Ready?.Invoke(null, EventArgs.Empty); } catch { }
    }
  }
}
