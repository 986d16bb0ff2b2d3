/*
 * Record pairing an action's display name and icon with its Operation model and form description.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.JsonScheme.Annotations.Contracts.Actions
{
    public record ActionParametersInfo(string DisplayName, string Icon, Operation Operation, ActionFormInfo FormInfo);
}
