/*
 * Immutable record describing a create action; Type and CustomView default to null when omitted.
 */
namespace Cyverex.ServiceManager.JsonScheme.Annotations.Contracts.Actions
{
    public record NewObjectActionInfo(
        string DisplayName,
        string? Icon,
        string? Type = null,
        string? CustomView = null
    );
}
