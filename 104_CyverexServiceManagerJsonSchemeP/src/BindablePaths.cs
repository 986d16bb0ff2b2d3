/*
 * Builds "{name}" or "{name|formatter}" placeholder strings, and API paths around the objectPath
 * placeholder, using SchemeParts and ClientVars.
 */
namespace Cyverex.ServiceManager.JsonScheme.Paths;

public static class BindablePaths
{
    private static string GetFormatter(string? formatter)
    {
        // A null or whitespace formatter adds nothing, so Bind("x") gives "{x}" while Bind("x",
        // "FileSize") gives "{x|FileSize}".
        return string.IsNullOrWhiteSpace(formatter) ? string.Empty : "|" + formatter;
    }

    public static string Bind(string s, string? formatter = null)
    {
        return "{" + s + GetFormatter(formatter) + "}";
    }

    public static string ObjectPath
    {
        get { return SchemeParts.GetApiPath(Bind("objectPath")); }
    }

    public static string FullObjectPath
    {
        // Result is the PublicUrl placeholder, then "/", then "v0/{objectPath|CutLastSegment}".
        get { return ClientVars.PublicUrl + "/" + SchemeParts.GetApiPath(Bind("objectPath", BuiltinFormatters.CutLastSegment)); }
    }
}
