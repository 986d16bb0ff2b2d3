/*
 * Helpers that turn schema names into capitalized and space-separated forms for display.
 * GetDisplayName repeatedly asks NextWord for the length of the word starting at the current
 * offset and joins the words with single spaces, so a name is split at upper-case letters and at
 * the edges of digit runs.
 */
using System.Text;


namespace Cyverex.Graph.Client.OData.Schema
{
  static internal class NamingHelper
  {
    internal static string CamelCasefy(string name)
    {
      // Only the first character changes, for example "displayName" becomes "DisplayName"; null,
      // empty, whitespace-only or already upper-case names come back unchanged.
      if (!string.IsNullOrWhiteSpace(name) && !char.IsUpper(name[0]))
        return char.ToUpper(name[0]) + name.Substring(1);
      return name;
    }

    //
    // see http://stackoverflow.com/questions/7111803/how-can-i-properly-create-derivative-titlecase-strings-such-as-pascalcase-or-t
    //
    internal static string GetDisplayName(string name)
    {
      if (string.IsNullOrWhiteSpace(name))
        return name;

      var sb = new StringBuilder(name.Length + 20);
      int nextHead = 0;
      int offset;
      // NextWord returns at least 1 until the end of the string and then -1, so the loop always
      // moves forward and stops.
      while ((offset = NextWord(name, nextHead)) > 0)
      {
        if (sb.Length > 0)
          sb.Append(" ");
        sb.Append(name.Substring(nextHead, offset));
        nextHead += offset;
      }

      return sb.ToString();
    }

    private static int NextWord(string value, int start)
    {
      if (start >= value.Length)
        return -1;

      int i = start;
      // A word starting with a digit runs to the end of that digit run; otherwise it runs up to
      // the next upper-case letter or digit.
      bool isDigits = char.IsDigit(value[start]);

      while (++i < value.Length)
      {
        if (!isDigits && !char.IsUpper(value[i]) && !char.IsDigit(value[i]))
          continue;

        // break on
        // - "CamelCase" or
        // - "CAMELCase"
        // - "Camel2Case" or
        // - "123456Kg"
        if (!isDigits || !char.IsDigit(value[i]))
          break;
      }

      // Tracing "Camel2Case" gives lengths 5, 1 and 4, so GetDisplayName returns "Camel 2 Case";
      // "123456Kg" gives "123456 Kg".
      return i - start;
    }
  }
}
