// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Input.Custom;

public abstract partial class GetBaseClass : System.IDisposable
{
  public void AcceptNothing(bool enable) { throw new NotImplementedException(); }
  public int AddOption(string englishOption) { throw new NotImplementedException(); }
  public CommandLineOption Option() { throw new NotImplementedException(); }
  public void SetCommandPrompt(string prompt) { throw new NotImplementedException(); }
  public void Dispose() { }
}
