using System.Linq;
using System.Text.RegularExpressions;
using Cyverex.ServiceManager.Schema.Contracts.Constants;

namespace Cyverex.ServiceManager.JsonScheme.Strings;

public static class StringUtils
{
    public static string ToDisplayName(this string s)
    {
        return DisplayNameHelper.Beautify(s, false);
    }

    public static string ToPascalCase(this string str)
    {
        // An empty or one-character string is simply upper-cased, which also avoids indexing an
        // empty string.
        if (str.Length <= 1)
            return str.ToUpperInvariant();

        return char.ToUpperInvariant(str.First()) + str.Substring(1);
    }

    /// <summary>Converts a given name into a Title-cased name,
    /// e.g. RebootRequired or rebootRequired -> Reboot Required</summary>
    public static string ToTitleName(this string name)
    {
        // Inserts a space before each word start and each digit run, e.g. "rebootRequired2" gives
        // "reboot Required 2".
        var outputString = Regex.Replace(name, "((?<=[a-z])[A-Z]|[A-Z](?=[a-z])|\\d+)", " $1").Trim();

        // Only the first letter of each word is raised; the rest keeps its case.
        return string.Join(" ", outputString.Split(" ").Select(s => s.MakePascal()));
    }

    /// <summary>
    /// Converts the first character of a string to Upper case. Usually used in UI place such as DropDowns where
    /// labels in camel-case seems to be odd
    /// </summary>
    public static string MakePascal(this string str)
    {
        if (str.Length <= 1)
            return str.ToUpperInvariant();

        return char.ToUpperInvariant(str.First()) + str.Substring(1);
    }

    public static string ToCamelCase(this string s)
    {
        if (s.Length == 0)
            return s;

        return char.ToLowerInvariant(s[0]) + s[1..];
    }

    public static string MakeLabel(string displayName, string name, bool isAdminUI)
    {
        var label = displayName;
        if (string.IsNullOrWhiteSpace(label))
            label = ToDisplayName(name);

        // Outside the admin UI the raw name is appended, e.g. "Reboot Required (rebootRequired)".
        if (!isAdminUI)
            label = label + " (" + name + ")";

        return label;
    }
}
