// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.UI;

// The progress meter and the message pane print to standard output, a line each time what they
// show changes by a tenth or more (the meter) or at all (the pane).
public static partial class StatusBar
{
  static int _lower, _upper, _position, _shown = -1;
  static string _label, _message;

  public static void ClearMessagePane() => _message = null;
  public static void HideProgressMeter()
  {
    _label = null;
    _shown = -1;
  }
  public static void SetMessagePane(string message)
  {
    if (message == _message) return;
    _message = message;
    Console.WriteLine("Status: " + message);
  }
  public static int ShowProgressMeter(int lowerLimit, int upperLimit, string label, bool embedLabel, bool showPercentComplete)
  {
    (_lower, _upper, _label, _shown) = (lowerLimit, upperLimit, label ?? "", -1);
    Print(lowerLimit);
    return 1;
  }
  public static int UpdateProgressMeter(int position, bool absolute)
  {
    if (_label == null) return 0;
    Print(absolute ? position : _position + position);
    return 1;
  }
  static void Print(int position)
  {
    _position = Math.Max(_lower, Math.Min(_upper, position));
    int percent = _upper > _lower ? (int)Math.Round(100.0 * (_position - _lower) / (_upper - _lower)) : 100;
    if (_shown >= 0 && percent / 10 == _shown / 10) return;
    _shown = percent;
    Console.WriteLine($"Progress: {_label} {percent}%");
  }
}
