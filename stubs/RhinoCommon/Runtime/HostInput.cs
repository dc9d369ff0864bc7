// Stand-in for the CAD program's command line: where prompts, dialogs and message boxes take their
// answers from. The program sets ReadLine to its input; the stand-in prints each question first.
namespace Rhino.Runtime;

internal static partial class HostInput
{
  // The next input line, or null at the end of input. An empty line is Enter, "Esc" is Escape.
  internal static Func<string> ReadLine;
  // The next input line if one is ready, left to be read next; null at the end or when none is ready.
  internal static Func<string> PeekLine;
  // Prints the prompt and its options, then returns the next input line trimmed (null at the end).
  internal static string Ask(string prompt, IEnumerable<string> options)
  {
    var listed = options?.Where(o => !string.IsNullOrEmpty(o)).ToList();
    Console.WriteLine(listed is { Count: > 0 } ? $"{prompt} ( {string.Join(" ", listed)} ):" : prompt + ":");
    return ReadLine?.Invoke()?.Trim();
  }
  // Escape, or the end of input.
  internal static bool IsEscape(string answer) => answer == null || answer.Equals("Esc", StringComparison.OrdinalIgnoreCase);
  // A typed point "x,y,z"; z may be left out.
  internal static bool TryPoint(string text, out Point3d point)
  {
    var xyz = text.Split(',').Select(s => double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double v) ? v : double.NaN).ToArray();
    point = xyz.Length is 2 or 3 && xyz.All(double.IsFinite) ? new Point3d(xyz[0], xyz[1], xyz.Length > 2 ? xyz[2] : 0) : Point3d.Unset;
    return point.IsValid;
  }
}
