/*
 * Shared base for section handlers whose lines are comma-separated fields with a quoted first
 * field; it gives subclasses key extraction and line building.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo;

internal abstract class CommaSeparatedSectionHandlerBase : ISectionHandler
{
    public abstract IEnumerable<string> GetNewLines();

    public abstract void SetPolicySettings(IEnumerable<gpoPolicySetting> removeItems, IEnumerable<gpoPolicySetting> updateItems, IEnumerable<gpoPolicySetting> createItems);

    public abstract string UpdateLine(string inputLine);

    /// <summary>
    /// Returns the trimmed text between the first two double quotes, e.g. "Spooler",2,"x" gives
    /// Spooler, and returns null when the line has fewer than two quotes.
    /// </summary>
    protected string GetKey(string inputLine)
    {
        var str = inputLine;
        var start = str.IndexOf('"');

        if (start != -1)
        {
            var end = str.IndexOf('"', start + 1);

            if (end != -1)
            {
                return str.Substring(start + 1, end - start - 1).Trim();
            }
        }

        return null;
    }

    /// <summary>
    /// Strings are quoted, other values use ToString and null becomes an empty field, so
    /// JoinValues("a", 2, "b") yields "a",2,"b".
    /// </summary>
    public static string JoinValues(params object[] args)
    {
        return string.Join(",", args.Select(a => a is string ? $"\"{a}\"" : a?.ToString()));
    }
}
