/*
 * A single, always-on-top window that edits the shared ControlSettings: numeric steppers for sizes
 * and opacity, and one colour picker per handle. Each field's builder wires its ValueChanged
 * handler to write into the settings and adds a reload action to _reload. LoadFromSettings runs
 * those actions with _loading set, so pushing values into the fields never writes them back.
 * Restore resets the settings and reloads the fields the same way. The restore control is a
 * Rhino.UI glyph chosen for the background's brightness, or a plain button when no glyph can be
 * loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.UI;

namespace CrowdControl.UI
{
  /// <summary>
  /// The control widget's look: scale, radius, the colour of each handle, and the opacity of the
  /// path. Only one copy is open at a time.
  /// </summary>
  public sealed class AppearanceForm : Form
  {
    /// <summary>
    /// The one open form. Show checks it to avoid opening a second window, and the Closed handler
    /// clears it.
    /// </summary>
    private static AppearanceForm _open;
    private readonly ControlSettings _settings;
    /// <summary>
    /// One action per stepper and picker, each copying its setting into its field; the list is
    /// filled while the constructor builds the rows.
    /// </summary>
    private readonly List<Action> _reload = new();
    /// <summary>
    /// True while LoadFromSettings runs; the field handlers check it so that reloading does not
    /// write the same values back and raise Changed for each field.
    /// </summary>
    private bool _loading;

    /// <summary>
    /// The glyph's size in points; it is drawn at no fewer than this many device pixels, more on
    /// scaled screens.
    /// </summary>
    private const int IconPoints = 16;

    /// <summary>
    /// Brings the open form to the front, or opens a new one against <paramref name="settings"/>;
    /// closing just clears the reference.
    /// </summary>
    public static void Show(ControlSettings settings)
    {
      if (settings is null)
      {
        return;
      }

      // If bringing the old form forward throws, the reference is treated as stale and a new form
      // is opened instead.
      if (_open is not null)
      {
        try
        {
          _open.BringToFront();
          return;
        }
        catch
        {
          _open = null;
        }
      }

      _open = new AppearanceForm(settings);
      _open.Closed += (_, _) => _open = null;
      _open.Show();
    }

    private AppearanceForm(ControlSettings settings)
    {
      _settings = settings;

      Title = "Viewport Controls";
      Resizable = false;
      Topmost = true;
      Padding = new Padding(10);

      var size = new DynamicLayout { DefaultSpacing = new Size(8, 6) };
      size.AddRow(new Label { Text = "Size", Font = SystemFonts.Bold() });
      // Each stepper's limits match the range its ControlSettings setter clamps to, so a field
      // never holds a value the setting would change.
      size.AddRow(Row("Overall scale", Stepper(0.25, 6.0, 0.05, () => _settings.PixelScale, v => _settings.PixelScale = v)));
      size.AddRow(Row("Radius", Stepper(0.2, 5.0, 0.05, () => _settings.Radius, v => _settings.Radius = v)));
      size.AddRow(Row("Handle dot", Stepper(2, 40, 1, () => _settings.DotPixels, v => _settings.DotPixels = v), "px"));
      size.AddRow(Row("Track line", Stepper(1, 12, 1, () => _settings.TrackPixels, v => _settings.TrackPixels = v), "px"));
      size.AddRow(Row("Logo badge", Stepper(12, 128, 2, () => _settings.BadgePixels, v => _settings.BadgePixels = v), "px"));
      // The stepper works in doubles, so the value is cast to int, truncating it, before
      // PathOpacity applies its own clamp to 5-100.
      size.AddRow(Row("Track opacity", Stepper(5, 100, 5, () => _settings.PathOpacity, v => _settings.PathOpacity = (int)v), "%"));
      size.Add(null);

      var colours = new DynamicLayout { DefaultSpacing = new Size(8, 6) };
      colours.AddRow(new Label { Text = "Colours", Font = SystemFonts.Bold() });
      // One picker row per ControlHandle value, with a narrower label column than the size rows.
      foreach (ControlHandle handle in Enum.GetValues(typeof(ControlHandle)))
      {
        colours.AddRow(Row(ControlSettings.Label(handle), Picker(handle), null, 84));
      }
      colours.Add(null);

      var body = new StackLayout
      {
        Orientation = Orientation.Horizontal,
        Spacing = 24,
        VerticalContentAlignment = VerticalAlignment.Top,
        Items = { size, colours }
      };

      var close = new Button { Text = "Close" };
      close.Click += (_, _) => Close();

      // Restore on the left, Close on the right.
      var layout = new DynamicLayout { DefaultSpacing = new Size(8, 8) };
      layout.AddRow(new Label
      {
        Text = "Applies to the handles on every crowd.",
        TextColor = SystemColors.DisabledText
      });
      layout.AddRow(body);
      layout.AddRow(new StackLayout
      {
        Orientation = Orientation.Horizontal,
        Spacing = 6,
        VerticalContentAlignment = VerticalAlignment.Center,
        Items = { RestoreControl(), new StackLayoutItem(null, true), close }
      });

      Content = layout;
      // Runs last, after every Stepper and Picker call has added its reload action, so the fields
      // open showing the current settings.
      LoadFromSettings();
    }

    /// <summary>Push the settings back into the fields, without firing the ValueChanged handlers.</summary>
    private void LoadFromSettings()
    {
      _loading = true;
      try
      {
        foreach (var reload in _reload)
        {
          reload();
        }
      }
      finally
      {
        // Cleared in finally, so a reload that throws does not leave every field ignoring the
        // user's edits.
        _loading = false;
      }
    }

    /// <summary>A field with its name in front of it.</summary>
    private static Control Row(string label, Control field, string suffix = null, int labelWidth = 110)
    {
      var row = new StackLayout
      {
        Orientation = Orientation.Horizontal,
        Spacing = 6,
        VerticalContentAlignment = VerticalAlignment.Center,
        Items =
        {
          new Label { Text = label, Width = labelWidth },
          field
        }
      };

      if (suffix is not null)
      {
        row.Items.Add(new Label { Text = suffix, TextColor = SystemColors.DisabledText });
      }
      return row;
    }

    private Control Stepper(double min, double max, double step, Func<double> get, Action<double> set)
    {
      var box = new NumericStepper
      {
        MinValue = min,
        MaxValue = max,
        Increment = step,
        // Fractional steppers show two decimals, whole-number ones none.
        DecimalPlaces = step < 1 ? 2 : 0,
        Width = 80
      };
      // Each edit goes straight to the setting, whose setter clamps the value and raises Changed;
      // the plug-in's handler then saves the preferences.
      box.ValueChanged += (_, _) =>
      {
        if (!_loading)
        {
          set(box.Value);
        }
      };
      // The getter is called at reload time rather than now, so a reload after Restore shows the
      // reset values.
      _reload.Add(() => box.Value = get());
      return box;
    }

    private Control Picker(ControlHandle handle)
    {
      var picker = new ColorPicker { Width = 80 };
      picker.ValueChanged += (_, _) =>
      {
        if (_loading)
        {
          return;
        }
        // A colour that cannot be applied is reported on the command line instead of escaping the
        // event handler.
        try
        {
          _settings.SetColour(handle, picker.Value.ToSystemDrawing());
        }
        catch (Exception ex)
        {
          RhinoApp.WriteLine($"Crowd Control: colour not applied ({ex.Message}).");
        }
      };
      _reload.Add(() =>
      {
        var colour = _settings.Colour(handle);
        // Rebuilds the System.Drawing colour as an Eto colour from its four 0-255 channels, alpha
        // included.
        picker.Value = Color.FromArgb(colour.R, colour.G, colour.B, colour.A);
      });
      return picker;
    }

    /// <summary>
    /// The restore glyph from Rhino.UI's resources. Falls back to a plain button if the resource is
    /// not there.
    /// </summary>
    private Control RestoreControl()
    {
      var icon = RestoreIcon();
      if (icon is null)
      {
        var fallback = new Button { Text = "Restore defaults" };
        fallback.Click += (_, _) => Restore();
        return fallback;
      }

      var view = new ImageView
      {
        Image = icon,
        Size = new Size(IconPoints, IconPoints),
        ToolTip = "Restore defaults",
        Cursor = Cursors.Pointer
      };
      view.MouseDown += (_, e) =>
      {
        Restore();
        // Marks the press as handled so the event is not processed further after the reset.
        e.Handled = true;
      };
      return view;
    }

    private void Restore()
    {
      _settings.Reset();
      // Reset raises Changed only once. The reload afterwards brings every field to the defaults
      // without writing each value back.
      LoadFromSettings();
    }

    /// <summary>The restore glyph from Rhino.UI itself, picked for the window's background colour.</summary>
    private static Image RestoreIcon()
    {
      var background = SystemColors.ControlBackground;
      // Eto colour channels run from 0 to 1, so this weighted luma does too. For example, a grey
      // of 0.2 on each channel gives 0.2, which is under 0.5, so the dark-mode glyph is tried
      // first and the light one becomes the fallback.
      var luma = background.R * 0.299 + background.G * 0.587 + background.B * 0.114;
      var names = luma < 0.5
        ? new[] { "Rhino.UI.Resources.restore_defaults_darkmode.svg", "Rhino.UI.Resources.restore_defaults.svg" }
        : new[] { "Rhino.UI.Resources.restore_defaults.svg", "Rhino.UI.Resources.restore_defaults_darkmode.svg" };

      try
      {
        // Rhino.UI is looked up among the loaded assemblies by name; if it is absent, null sends
        // the caller to the plain button.
        var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "Rhino.UI");
        if (assembly is null)
        {
          return null;
        }

        var scale = 1f;
        try { scale = Screen.PrimaryScreen.LogicalPixelSize; } catch { }
        // Pixel size is the point size times the screen's logical pixel scale, never below 16. At
        // a scale of 1.5 this gives 16 × 1.5 = 24 px; if the scale cannot be read, it stays 1 and
        // gives 16.
        var px = Math.Max(IconPoints, (int)Math.Round(IconPoints * scale));

        foreach (var name in names)
        {
          using var stream = assembly.GetManifestResourceStream(name);
          if (stream is null)
          {
            continue;
          }
          using var reader = new StreamReader(stream);
          // A missing or unrendered resource moves on to the next name; if neither name yields a
          // bitmap, the method returns null.
          if (DrawingUtilities.BitmapFromSvg(reader.ReadToEnd(), px, px) is { } bitmap)
          {
            return bitmap.ToEto();
          }
        }
      }
      catch
      {
        // No icon is not worth a dialog.
      }
      return null;
    }
  }
}
