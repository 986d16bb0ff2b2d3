/*
 * Returns the action transformer that handles the given action name.
 */
namespace Cyverex.ServiceManager.JsonScheme.Transformers.Contracts;

public interface IActionTransformerFactory
{
    IActionTransformer Create(string actionName);
}
