using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using Eto.Forms;

namespace CrowdControl.UI
{
  public partial class CrowdControlPanel
  {
    // A tooltip line's width in characters.
    const int TipWidth = 64;

    /// <summary>
    /// The lookbehind keeps the punctuation with its sentence and splits only on the whitespace
    /// after it.
    /// </summary>
    static readonly Regex SentenceEnd = new Regex(@"(?<=[.!?])\s+");

    // Every tooltip under the control is broken into lines.
    static void WrapToolTips(Control control)
    {
      if (control == null) return;
      try
      {
        var tip = control.ToolTip;
        if (!string.IsNullOrEmpty(tip)) control.ToolTip = WrapText(tip, TipWidth);
      }
      catch { }
      if (control is Container container)
        foreach (var child in container.Children)
          WrapToolTips(child);
    }

    // One sentence to a line, and a sentence longer than the width broken between words.
    static string WrapText(string text, int width)
    {
      // Widths of eight or less are not wrapped.
      if (string.IsNullOrEmpty(text) || width <= 8) return text;
      var lines = new List<string>();
      foreach (var paragraph in text.Replace("\r", "").Split('\n'))
      {
        foreach (var sentence in SentenceEnd.Split(paragraph))
        {
          if (sentence.Length <= width)
          {
            lines.Add(sentence);
            continue;
          }
          var line = new StringBuilder();
          foreach (var word in sentence.Split(' '))
          {
            // A word longer than the width still gets a line to itself rather than being split.
            if (line.Length > 0 && line.Length + 1 + word.Length > width)
            {
              lines.Add(line.ToString());
              line.Clear();
            }
            if (line.Length > 0) line.Append(' ');
            line.Append(word);
          }
          if (line.Length > 0) lines.Add(line.ToString());
        }
      }
      return string.Join("\n", lines);
    }

    void SetStatus(string text)
    {
      _status.Text = text ?? "";
    }

    // A long path keeps its end, which is the part that tells folders apart.
    static string Ellipsize(string path, int max)
    {
      if (string.IsNullOrEmpty(path) || path.Length <= max) return path;
      // For example, a max of 44 keeps the last 43 characters after the ellipsis.
      return "…" + path.Substring(path.Length - (max - 1));
    }
  }
}
