// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.UI;

public static partial class Dialogs
{
  // Asks the program's input: an empty answer keeps the default, "" gives an empty text, Esc or the end
  // of input cancels.
  public static bool ShowEditBox(string title, string message, string defaultText, bool multiline, out string text)
  {
    text = defaultText;
    string answer = HostInput.Ask($"{title}: {message} <{defaultText}>", null);
    if (HostInput.IsEscape(answer)) return false;
    if (answer.Length > 0) text = answer == "\"\"" ? "" : multiline ? answer.Replace("\\n", "\n") : answer;
    return true;
  }
}
