/*
 * Auditing widget names, each converted by ToCamelCase once when the class is first initialized.
 */
using Cyverex.ServiceManager.JsonScheme.Strings;

namespace Cyverex.ServiceManager.JsonScheme.Schemes.Auditing;

public sealed class WidgetNames
{
    public static readonly string ProtectedObjects = "ProtectedObjects".ToCamelCase();
    public static readonly string RecentChanges = "RecentChanges".ToCamelCase();
    public static readonly string Tenants = "Tenants".ToCamelCase();
    public static readonly string Jobs = "Jobs".ToCamelCase();
    /// <summary>
    /// AD goes through the same ToCamelCase conversion, so its value depends on how that method
    /// handles all-capital text.
    /// </summary>
    public static readonly string AD = "AD".ToCamelCase();
}
