/*
 * Turns the description of one action into a single command bar item.
 */
using Cyverex.ServiceManager.JsonScheme.Annotations.Contracts.Actions;
using Cyverex.ServiceManager.JsonScheme.Contracts.Commands;

namespace Cyverex.ServiceManager.JsonScheme.Transformers.Contracts;

public interface IActionTransformer
{
    CommandBarItem Convert(ActionInfo info);
}
