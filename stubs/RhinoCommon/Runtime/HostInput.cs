// Stand-in for the CAD program's command line: where prompts, dialogs and message boxes take their
// answers from. The program sets ReadLine to its input; the stand-in prints each question first.
namespace Rhino.Runtime;

internal static partial class HostInput
{
  // The next input line, or null at the end of input. An empty line is Enter, "Esc" is Escape.
  internal static Func<string> ReadLine;
  // Prints the prompt and its options, then returns the next input line (null at the end).
  internal static string Ask(string prompt, IEnumerable<string> options)
  {
    var listed = options?.Where(o => !string.IsNullOrEmpty(o)).ToList();
    Console.WriteLine(listed is { Count: > 0 } ? $"{prompt} ( {string.Join(" ", listed)} ):" : prompt + ":");
    return ReadLine?.Invoke();
  }
}
