// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.

namespace Rhino.Input.Custom;

// A prompt on the program's command line, with its options (numbered from 1).
public abstract partial class GetBaseClass : System.IDisposable
{
  string _prompt = "";
  bool _acceptNothing;
  readonly List<CommandLineOption> _options = new();
  CommandLineOption _picked;

  public void AcceptNothing(bool enable) => _acceptNothing = enable;
  public int AddOption(string englishOption)
  {
    _options.Add(new CommandLineOption(_options.Count + 1, englishOption));
    return _options.Count;
  }
  public CommandLineOption Option() => _picked;
  public void SetCommandPrompt(string prompt) => _prompt = prompt;
  public void Dispose() { }

  // Asks until parse takes the answer (parse says why when it can't). Enter gives Nothing when
  // accepted, otherwise Cancel, as do Esc and the end of input; an option's name picks it.
  private protected GetResult Ask(Func<string, GetResult?> parse)
  {
    while (true)
    {
      string answer = HostInput.Ask(_prompt, _options.Select(o => o.EnglishName));
      if (HostInput.IsEscape(answer)) return GetResult.Cancel;
      if (answer.Length == 0) return _acceptNothing ? GetResult.Nothing : GetResult.Cancel;
      _picked = _options.FirstOrDefault(o => o.EnglishName.Equals(answer, StringComparison.OrdinalIgnoreCase));
      if (_picked != null) return GetResult.Option;
      if (parse(answer) is { } result) return result;
    }
  }
}
