using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.PlugIns;
using DrawingColor = System.Drawing.Color;

namespace CrowdControl.UI
{
  /// <summary>
  /// The exact unit a handle works in: its limits, its step and its decimals.
  /// </summary>
  /// <remarks>
  /// Step and Decimals are separate on purpose: the field's digits and the snap do not need to match.
  /// </remarks>
  public readonly struct HandleRange
  {
    public HandleRange(double low, double high, double step, int decimals)
    {
      Low = low;
      High = high;
      Step = step;
      Decimals = decimals;
    }

    public double Low { get; }
    public double High { get; }
    public double Step { get; }
    public int Decimals { get; }

    public double Snap(double value, double step)
    {
      // A zero or near-zero step means no snapping, and also avoids dividing by zero.
      if (step <= 1e-9)
      {
        return value;
      }
      // For example, with step 0.1, 1.234 becomes 1.2; Math.Round uses banker's rounding at exact
      // halves.
      value = Math.Round(value / step) * step;
      // A ratio must stay above zero even when the snap is coarse.
      if (Low > 0 && value < step)
      {
        value = step;
      }
      return value;
    }

    public double Clamp(double value)
    {
      // NaN fails both comparisons, so it is mapped to Low explicitly rather than passing through.
      if (double.IsNaN(value)) return Low;
      return value < Low ? Low : (value > High ? High : value);
    }
  }

  /// <summary>
  /// Sizes and colours for the viewport widget, shared by every crowd.
  ///
  /// These are preferences about how the control looks on this machine, so they are stored once
  /// against the plug-in rather than per document or per crowd.
  ///
  /// Units are pixels, scaled by the overall scale.
  /// </summary>
  public sealed class ControlSettings
  {
    public static readonly IReadOnlyDictionary<ControlHandle, HandleRange> Ranges = RangesTable();

    private static Dictionary<ControlHandle, HandleRange> RangesTable()
    {
      var d = new Dictionary<ControlHandle, HandleRange>();
      // Effectively unbounded ranges, kept finite so clamping and snapping stay ordinary numbers.
      var huge = 1e6;
      d[ControlHandle.SpacingX] = new HandleRange(-huge, huge, 0.1, 3);
      d[ControlHandle.SpacingY] = new HandleRange(-huge, huge, 0.1, 3);
      d[ControlHandle.Offset] = new HandleRange(-huge, huge, 0.1, 3);
      // Scale's lower limit stays above zero, which makes Snap keep it at one step or more.
      d[ControlHandle.Scale] = new HandleRange(0.001, huge, 0.1, 3);
      d[ControlHandle.Depth] = new HandleRange(-huge, huge, 0.1, 3);
      d[ControlHandle.Rotation] = new HandleRange(-3600, 3600, 5, 1);
      return d;
    }

    /// <summary>The shipped colour of each handle.</summary>
    public static readonly IReadOnlyDictionary<ControlHandle, DrawingColor> Defaults =
      new Dictionary<ControlHandle, DrawingColor>
      {
        [ControlHandle.SpacingX] = DrawingColor.Crimson,
        [ControlHandle.SpacingY] = DrawingColor.ForestGreen,
        [ControlHandle.Offset] = DrawingColor.Gold,
        [ControlHandle.Scale] = DrawingColor.MediumOrchid,
        [ControlHandle.Depth] = DrawingColor.DodgerBlue,
        [ControlHandle.Rotation] = DrawingColor.DarkOrange
      };

    private const string Prefix = "Widget";
    private const double DefaultPixelScale = 1.0;
    private const double DefaultRadius = 1.0;
    private const double DefaultDot = 6;
    private const double DefaultTrack = 2;
    private const double DefaultBadge = 34;
    private const int DefaultPathOpacity = 60;

    private double _pixelScale;

    private double _radius;

    private double _dot;

    private double _track;

    private double _badge;

    private int _opacity;
    private readonly Dictionary<ControlHandle, DrawingColor> _colours = new();
    private readonly Dictionary<ControlHandle, double> _steps = new();
    private int _suspend;

    /// <summary>
    /// The property setters run here so defaults pass through the same clamps; no handler can be
    /// attached yet, so nothing fires.
    /// </summary>
    public ControlSettings()
    {
      PixelScale = DefaultPixelScale;
      Radius = DefaultRadius;
      DotPixels = DefaultDot;
      TrackPixels = DefaultTrack;
      BadgePixels = DefaultBadge;
      PathOpacity = DefaultPathOpacity;
      foreach (var pair in Defaults)
      {
        _colours[pair.Key] = pair.Value;
      }
    }

    /// <summary>Fires when anything changes, so the widget re-styles without a reload.</summary>
    public event EventHandler Changed;


    /// <summary>A global size multiplier.</summary>
    public double PixelScale
    {
      get => _pixelScale;
      // Every setter clamps, so stored values always lie within the dialog's stepper limits
      // whatever is loaded from disk.
      set { _pixelScale = Clamp(value, 0.25, 6.0); OnChanged(); }
    }

    public double Radius
    {
      get => _radius;
      set { _radius = Clamp(value, 0.2, 5.0); OnChanged(); }
    }

    public double DotPixels
    {
      get => _dot;
      set { _dot = Clamp(value, 2, 40); OnChanged(); }
    }

    public double TrackPixels
    {
      get => _track;
      set { _track = Clamp(value, 1, 12); OnChanged(); }
    }

    public double BadgePixels
    {
      get => _badge;
      set { _badge = Clamp(value, 12, 128); OnChanged(); }
    }

    /// <summary>The path cable's own opacity, 5-100 percent, separate from the colour's alpha.</summary>
    public int PathOpacity
    {
      get => _opacity;
      // Clamped as double then cast back; the limits are whole, so nothing is lost.
      set { _opacity = (int)Clamp(value, 5, 100); OnChanged(); }
    }

    public DrawingColor Colour(ControlHandle handle) =>
      _colours.TryGetValue(handle, out var c) ? c : DrawingColor.Gray;

    public void SetColour(ControlHandle handle, DrawingColor colour)
    {
      _colours[handle] = colour;
      OnChanged();
    }

    /// <summary>The step this handle snaps to; falls back to its range's step.</summary>
    public double Step(ControlHandle handle) =>
      _steps.TryGetValue(handle, out var step) && step > 0 ? step : Range(handle).Step;

    public void SetStep(ControlHandle handle, double step)
    {
      // Non-positive steps are rejected, and a step equal to the current one returns without
      // raising Changed, so no needless save.
      if (step <= 0 || Math.Abs(Step(handle) - step) < 1e-12)
      {
        return;
      }
      _steps[handle] = step;
      OnChanged();
    }

    /// <summary>The exact unit a handle works in: limits, step and decimals.</summary>
    public static HandleRange Range(ControlHandle handle) =>
      Ranges.TryGetValue(handle, out var range)
        ? range
        : new HandleRange(-1e6, 1e6, 0.1, 3);

    /// <summary>Sizes with the overall scale applied, the unit the draw loop needs.</summary>
    public float Dot => (float)(DotPixels * PixelScale);
    /// <summary>
    /// At least 1 px so the track never vanishes; for example 2 × 0.25 gives 0.5, which rounds to 0
    /// and becomes 1.
    /// </summary>
    public int Track => Math.Max(1, (int)Math.Round(TrackPixels * PixelScale));
    public System.Drawing.SizeF Badge =>
      new((float)(BadgePixels * PixelScale), (float)(BadgePixels * PixelScale));

    public DrawingColor Faded(ControlHandle handle) =>
      DrawingColor.FromArgb((int)Math.Round(PathOpacity * 255.0 / 100.0), Colour(handle));

    /// <summary>Every colour, size and step back to what the plug-in shipped with.</summary>
    public void Reset()
    {
      // Suppressed during the many assignments below, then raised once after the finally so
      // listeners see a single change.
      _suspend++;
      try
      {
        PixelScale = DefaultPixelScale;
        Radius = DefaultRadius;
        DotPixels = DefaultDot;
        TrackPixels = DefaultTrack;
        BadgePixels = DefaultBadge;
        PathOpacity = DefaultPathOpacity;
        foreach (var pair in Defaults)
        {
          _colours[pair.Key] = pair.Value;
        }
        _steps.Clear();
      }
      finally
      {
        _suspend--;
      }
      OnChanged();
    }

    public static ControlSettings Load(PlugIn plugin)
    {
      var s = new ControlSettings();
      var settings = plugin?.Settings;
      if (settings is null)
      {
        return s;
      }

      // Suppressed so that applying stored values does not raise Changed; no handler is attached
      // yet in the plug-in, but this holds for any caller.
      s._suspend++;
      try
      {
        if (settings.TryGetDouble(Prefix + "PixelScale", out var scale))
        {
          s.PixelScale = scale;
        }
        if (settings.TryGetDouble(Prefix + "Radius", out var radius))
        {
          s.Radius = radius;
        }
        if (settings.TryGetDouble(Prefix + "Dot", out var dot))
        {
          s.DotPixels = dot;
        }
        if (settings.TryGetDouble(Prefix + "Track", out var track))
        {
          s.TrackPixels = track;
        }
        if (settings.TryGetDouble(Prefix + "Badge", out var badge))
        {
          s.BadgePixels = badge;
        }
        if (settings.TryGetInteger(Prefix + "PathOpacity", out var opacity))
        {
          s.PathOpacity = opacity;
        }
        else if (settings.TryGetInteger(Prefix + "PathAlpha", out var alpha))
        {
          // Carries a preference saved when this was an alpha field.
          s.PathOpacity = (int)Math.Round(alpha * 100.0 / 255.0);
        }
        foreach (ControlHandle handle in Enum.GetValues(typeof(ControlHandle)))
        {
          // Keys are built from the enum member name, so renaming a ControlHandle member loses its
          // saved colour and step.
          if (settings.TryGetColor(Prefix + "Colour" + handle, out var colour))
          {
            s._colours[handle] = colour;
          }
          if (settings.TryGetDouble(Prefix + "Step" + handle, out var step) && step > 0)
          {
            s._steps[handle] = step;
          }
        }
      }
      catch
      {
        // A preference file in any shape is still a usable control set.
      }
      finally
      {
        s._suspend--;
      }
      return s;
    }

    public void Save(PlugIn plugin)
    {
      var settings = plugin?.Settings;
      if (settings is null)
      {
        return;
      }
      try
      {
        settings.SetDouble(Prefix + "PixelScale", PixelScale);
        settings.SetDouble(Prefix + "Radius", Radius);
        settings.SetDouble(Prefix + "Dot", DotPixels);
        settings.SetDouble(Prefix + "Track", TrackPixels);
        settings.SetDouble(Prefix + "Badge", BadgePixels);
        settings.SetInteger(Prefix + "PathOpacity", PathOpacity);
        foreach (ControlHandle handle in Enum.GetValues(typeof(ControlHandle)))
        {
          settings.SetColor(Prefix + "Colour" + handle, Colour(handle));
          // Every handle's effective step is written, including range fallbacks, so later loads
          // see explicit values.
          settings.SetDouble(Prefix + "Step" + handle, Step(handle));
        }
      }
      catch
      {
      }
    }

    private void OnChanged()
    {
      // A counter rather than a flag, so nested suppression sections unwind correctly.
      if (_suspend > 0)
      {
        return;
      }
      Changed?.Invoke(this, EventArgs.Empty);
    }

    private static double Clamp(double v, double low, double high) =>
      double.IsNaN(v) ? low : Math.Max(low, Math.Min(high, v));

    /// <summary>Names shared by the settings dialog.</summary>
    public static string Label(ControlHandle handle)
    {
      switch (handle)
      {
        case ControlHandle.SpacingX: return "Spacing X";
        case ControlHandle.SpacingY: return "Spacing Y";
        case ControlHandle.Offset: return "Offset";
        case ControlHandle.Scale: return "Scale";
        case ControlHandle.Depth: return "Depth";
        // Any handle not listed, including Rotation, gets this label.
        default: return "Rotation";
      }
    }
  }
}
