// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.UI;

public static partial class Dialogs
{
  public static bool ShowEditBox(string title, string message, string defaultText, bool multiline, out string text) { throw new NotImplementedException(); }
}
