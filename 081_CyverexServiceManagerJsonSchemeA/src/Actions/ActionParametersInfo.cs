/*
 * Immutable record bundling an action's display name with its optional icon, operation and form
 * details.
 */
namespace Cyverex.ServiceManager.JsonScheme.Annotations.Actions
{
    public record ActionParametersInfo(
        string DisplayName,
        string? Icon,
        Schema.Contracts.Models.Operation? Operation,
        Contracts.Actions.ActionFormInfo? FormInfo
    );
}
