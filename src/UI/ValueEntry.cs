/*
 * Asks the user for one number in a small modal dialog placed beside the cursor. Ask builds a
 * NumberBox limited by the given range, step and decimal places. It wires OK, Enter, Cancel and
 * Escape to close the dialog with true or false, then shows it owned by Rhino's main window when
 * one can be had. Only an accepted dialog copies the box's value out; every other outcome returns
 * false with value left at current.
 */
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Geometry;
using Rhino.UI;

namespace CrowdControl.UI
{
    // A small modal prompt for a single number, dropped beside the cursor.
    // OK or Enter commits the typed value; Cancel or Escape backs out.
    public static class ValueEntry
    {
        public static bool Ask(string label, double current, double min, double max, double step, int places, out double value)
        {
            // Set first, so every false return, including a failed show, hands back the caller's
            // current value unchanged.
            value = current;
            var field = new NumberBox
            {
                MinValue = min,
                MaxValue = max,
                Increment = step,
                DecimalPlaces = places,
                Width = 120,
                Value = current
            };

            var okButton = new Button { Text = "OK" };
            var cancelButton = new Button { Text = "Cancel" };
            var dialog = new Dialog<bool>
            {
                Title = label ?? "Value",
                Padding = new Padding(12),
                Resizable = false,
                DefaultButton = okButton,
                AbortButton = cancelButton,
                Content = new StackLayout
                {
                    Orientation = Eto.Forms.Orientation.Vertical,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Spacing = 10,
                    Items =
                    {
                        new StackLayout
                        {
                            Orientation = Eto.Forms.Orientation.Horizontal,
                            VerticalContentAlignment = VerticalAlignment.Center,
                            Spacing = 8,
                            Items = { new Label { Text = (label ?? "Value") + ":" }, field }
                        },
                        new StackLayout
                        {
                            Orientation = Eto.Forms.Orientation.Horizontal,
                            HorizontalContentAlignment = HorizontalAlignment.Right,
                            Spacing = 8,
                            Items = { null, cancelButton, okButton }
                        }
                    }
                }
            };

            // Commit runs before Close on both accept paths, so whatever it does to the typed
            // entry happens before field.Value is read after the dialog returns.
            okButton.Click += (s, e) => { field.Commit(); dialog.Close(true); };
            cancelButton.Click += (s, e) => dialog.Close(false);

            field.KeyDown += (s, e) =>
            {
                // Enter mirrors the OK button and Escape mirrors Cancel, so the keyboard paths
                // give the same result as the clicks.
                if (e.Key == Keys.Enter) { field.Commit(); dialog.Close(true); }
                else if (e.Key == Keys.Escape) dialog.Close(false);
            };

            // Focus and selection wait for Shown, so typing straight away replaces the starting
            // value.
            dialog.Shown += (s, e) =>
            {
                field.Focus();
                field.SelectAll();
            };

            Place(dialog);
            bool accepted;
            // An exception while showing the dialog is treated as a cancel.
            try { accepted = Show(dialog); }
            catch { return false; }

            if (!accepted) return false;

            value = field.Value;
            return true;
        }

        // Owned by Rhino's main window when there is one; ownerless otherwise.
        static bool Show(Dialog<bool> dialog)
        {
            try
            {
                Window main = RhinoEtoApp.MainWindow;
                // If this call throws, the catch falls through and the dialog is shown again
                // without an owner.
                if (main != null) return dialog.ShowModal(main);
            }
            catch { }

            return dialog.ShowModal();
        }

        static void Place(Dialog dialog)
        {
            try
            {
                PointF mouse = Mouse.Position;
                // Puts the dialog's top-left corner 14 pixels right of and below the pointer, so a
                // cursor at (500, 300) gives (514, 314); if reading the mouse fails, the dialog
                // keeps its default location.
                dialog.Location = new Eto.Drawing.Point((int)mouse.X + 14, (int)mouse.Y + 14);
            }
            catch { }
        }
    }
}
