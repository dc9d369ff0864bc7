using System;
using System.Globalization;

using Eto.Forms;

namespace CrowdControl.UI
{
  public class NumberBox : TextBox
  {
    double _value;
    double _held;   // the value at the start of a drag, compared when it settles

    public double MinValue { get; set; } = double.MinValue;
    public double MaxValue { get; set; } = double.MaxValue;
    public int DecimalPlaces { get; set; } = 3;
    double _increment = 1.0;

    public NumberBox()
    {
      KeyDown += OnKeyDown;
      // Commit on focus loss so a clicked-away edit still lands.
      LostFocus += (s, e) => Commit();
      // Focusing the box selects all its text, so typing replaces the value.
      GotFocus += (s, e) => SelectAll();
      Format();
    }

    /// <summary>
    /// Ask for a spinner step.
    /// </summary>
    public static bool AskForStep(double current, out double step)
    {
      return ValueEntry.Ask("Step", current, 1e-6, 1e6, 0.01, 4, out step);
    }

    /// <summary>
    /// The menu a right-click opens: the step ladder as checked choices, then a last one that asks.
    /// </summary>
    public ContextMenu StepMenu()
    {
      ContextMenu menu = new ContextMenu();
      menu.Items.Add(new ButtonMenuItem { Text = "Spinner step", Enabled = false });

      bool matched = false;
      foreach (double ladder in StepLadder)
      {
        double chosen = ladder;
        bool here = Math.Abs(Increment - ladder) < 1e-9;
        matched |= here;

        CheckMenuItem item = new CheckMenuItem { Text = ladder.ToString("0.####", CultureInfo.CurrentCulture), Checked = here };
        item.Click += (s, e) => { Increment = chosen; };
        menu.Items.Add(item);
      }

      // A step off the ladder shows as the custom choice, ticked.
      CheckMenuItem custom = new CheckMenuItem
      {
        Text = matched ? "Custom…" : "Custom: " + Increment.ToString("0.####", CultureInfo.CurrentCulture) + "…",
        Checked = !matched
      };
      custom.Click += (s, e) =>
      {
        if (AskForStep(Increment, out double chosen)) { Increment = chosen; }
      };

      menu.Items.Add(new SeparatorMenuItem());
      menu.Items.Add(custom);
      return menu;
    }

    /// <summary>How far one step moves the value.</summary>
    public double Increment
    {
      get { return _increment; }
      set
      {
        // Changes under 1e-12 count as no change, so an equal value raises no event.
        if (Math.Abs(_increment - value) < 1e-12) { return; }
        _increment = value;
        IncrementChanged?.Invoke(this, EventArgs.Empty);
      }
    }
    public event EventHandler IncrementChanged;

    public event EventHandler ValueCommitted;

    public double Value
    {
      get { return _value; }
      set
      {
        double v = Clamp(value);
        // Reformats even when nothing changed, so leftover typed text is thrown away.
        if (v.Equals(_value)) { Format(); return; }
        _value = v;
        Format();
      }
    }

    double Clamp(double v)
    {
      // A NaN is ignored and the current value is kept.
      if (double.IsNaN(v)) { return _value; }
      if (v < MinValue) { return MinValue; }
      if (v > MaxValue) { return MaxValue; }
      return v;
    }

    void Format()
    {
      // Shows at most DecimalPlaces decimals and drops trailing zeros: 2.5 with 3 places shows as
      // "2.5".
      string s = _value.ToString("0." + new string('#', Math.Max(0, DecimalPlaces)), CultureInfo.CurrentCulture);
      if (Text != s) { Text = s; }
    }

    void OnKeyDown(object sender, KeyEventArgs e)
    {
      switch (e.Key)
      {
        case Keys.Enter:
          Commit();
          SelectAll();
          e.Handled = true;
          break;

        case Keys.Escape:
          // Drop the typed text and put the stored value back, without telling the owner anything.
          Format();
          SelectAll();
          e.Handled = true;
          break;

        // The arrow keys step the value up and down by the increment.
        case Keys.Up:
          Step(1);
          e.Handled = true;
          break;

        case Keys.Down:
          Step(-1);
          e.Handled = true;
          break;
      }
    }

    /// <summary>Move the value by one step and report it, the way the arrow keys do.</summary>
    public void Step(int direction)
    {
      if (!Nudge(direction)) { return; }
      ValueCommitted?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Move the value by a number of steps, without reporting it. True if it changed.
    /// </summary>
    public bool Nudge(int steps)
    {
      double typed;
      // Steps from the text as typed when it parses, so an uncommitted edit is stepped too.
      double current = TryParse(out typed) ? typed : _value;

      double moved = current + (steps * Increment);
      // With a positive minimum, stepping down from a step or more stops at one step.
      if (MinValue > 0.0 && Increment > 0.0 && moved < Increment && current >= Increment) { moved = Increment; }

      double v = Clamp(moved);
      // No change returns false and raises nothing, so a value already at its limit does not raise
      // an event.
      if (v.Equals(_value)) { Format(); return false; }

      _value = v;
      Format();
      SelectAll();
      return true;
    }

    /// <summary>
    /// Note where a drag starts.
    /// </summary>
    public void Hold() { _held = _value; }

    /// <summary>Report the value if it moved since Hold; a drag that landed where it started says nothing.</summary>
    public void Settle()
    {
      // Hold must be called first; _held starts at 0, so without Hold a drag that ends at 0 would
      // report nothing.
      if (_value.Equals(_held)) { return; }
      _held = _value;
      ValueCommitted?.Invoke(this, EventArgs.Empty);
    }

    public void Commit()
    {
      double v;
      // Text that does not parse is put back to the stored value, silently.
      if (!TryParse(out v)) { Format(); return; }

      double clamped = Clamp(v);
      if (clamped.Equals(_value)) { Format(); return; }

      _value = clamped;
      Format();
      ValueCommitted?.Invoke(this, EventArgs.Empty);
    }

    bool TryParse(out double result)
    {
      string s = (Text ?? string.Empty).Trim();
      // Accept either the culture's separator or a plain dot, so copied values paste cleanly.
      return double.TryParse(s, NumberStyles.Float, CultureInfo.CurrentCulture, out result)
          || double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out result);
    }

    /// <summary>The spinner's steps offered by StepMenu.</summary>
    public static readonly double[] StepLadder = { 0.01, 0.1, 0.5, 1.0, 5.0 };
  }
}
