/*
 * Holds the camelCase key string for an entity report's type.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Constants;

public static class EntityReportProps
{
    public const string EntityType = "entityType";
}
