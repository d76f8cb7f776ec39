using System.Collections.Generic;
using System.Text;

namespace Carbon.Core.Text
{
  public static class StringCache
  {
    private static readonly Dictionary<string, string> sSanitized = new Dictionary<string, string>();

    // Gives the text as a name: every character that is not a letter, digit or '_' becomes '_'.
    // Each name is made once and handed out again after.
    public static string Sanitize(string text)
    {
      lock (sSanitized)
      {
        if (sSanitized.TryGetValue(text, out var name))
          return name;

        var builder = new StringBuilder(text);
        for (int i = 0; i < builder.Length; i++)
        {
          if (!char.IsLetterOrDigit(builder[i]) && builder[i] != '_')
            builder[i] = '_';
        }

        name = builder.ToString();
        sSanitized.Add(text, name);
        return name;
      }
    }
  }
}
