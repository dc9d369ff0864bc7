// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Input.Custom;

public partial class CommandLineOption
{
  internal CommandLineOption(int index, string englishName) => (Index, EnglishName) = (index, englishName);
  public int Index { get; }
  internal string EnglishName { get; }
}
