// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.UI;

public static partial class StatusBar
{
  public static void ClearMessagePane() { throw new NotImplementedException(); }
  public static void HideProgressMeter() { throw new NotImplementedException(); }
  public static void SetMessagePane(string message) { throw new NotImplementedException(); }
  public static int ShowProgressMeter(int lowerLimit, int upperLimit, string label, bool embedLabel, bool showPercentComplete) { throw new NotImplementedException(); }
  public static int UpdateProgressMeter(int position, bool absolute) { throw new NotImplementedException(); }
}
