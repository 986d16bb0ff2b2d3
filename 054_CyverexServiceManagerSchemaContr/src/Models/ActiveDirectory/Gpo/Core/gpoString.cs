namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo.Core;

/// <summary>
/// Text pieces of GPO setting paths; the converters join path segments with SlashDelimiter.
/// </summary>
public static class gpoString
{
    public const string SlashDelimiter = "/";
}
