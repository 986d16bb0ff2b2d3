/*
 * Builds one command bar from the actions of either an entity set or a single entity.
 */
using Cyverex.ServiceManager.JsonScheme.Annotations.Contracts.Actions;
using Cyverex.ServiceManager.JsonScheme.Contracts.Commands;

namespace Cyverex.ServiceManager.JsonScheme.Transformers.Contracts;

public interface IActionsTransformer
{
    CommandBar Convert(EntitySetActionsInfo info);
    CommandBar Convert(EntityActionsInfo info);
}
