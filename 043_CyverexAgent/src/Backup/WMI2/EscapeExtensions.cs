/*
 * Doubles backslashes first and then escapes double quotes, so the backslashes added for quotes
 * are not doubled again.
 */
using Microsoft.Management.Infrastructure;

namespace Cyverex.Agent.Backup.WMI2;

public static class EscapeExtensions
{
    public static string EscapePath(this string inPath)
    {
        return inPath.Replace("\\", "\\\\").Replace("\"", "\\\"");
    }
}
