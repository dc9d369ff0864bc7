using System;

using Rhino;

namespace CrowdControl.UI
{
  /// <summary>
  /// Whether Esc has been pressed while something long is running, heard through
  /// RhinoApp.EscapeKeyPressed for as long as this is alive.
  /// </summary>
  public sealed class Escape : IDisposable
  {
    readonly EventHandler _handler;
    bool _pressed;

    /// <summary>
    /// The flag is set once and never cleared, so a new Escape is needed for each run.
    /// </summary>
    public Escape()
    {
      _handler = (s, e) => { _pressed = true; };
      try { RhinoApp.EscapeKeyPressed += _handler; } catch { }
    }

    public bool Pressed { get { return _pressed; } }

    /// <summary>
    /// Unsubscribing stops this object catching later Esc presses from unrelated work.
    /// </summary>
    public void Dispose()
    {
      try { RhinoApp.EscapeKeyPressed -= _handler; } catch { }
    }
  }
}
