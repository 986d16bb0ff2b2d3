/*
 * Camel-case key strings for reports; OwnerId matches AlertProps.OwnerId.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Constants;

public static class ReportProps
{
    public const string Format = "format";
    public const string Exported = "exported";
    public const string OwnerId = "ownerId";
}
