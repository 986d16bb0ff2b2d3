/*
 * Builds the command bar item for the action tagged "addLink" by returning the inherited
 * ActionTransformer.Create result.
 */
using ActionContracts = Cyverex.ServiceManager.JsonScheme.Annotations.Contracts.Actions;
using Cyverex.ServiceManager.JsonScheme.Contracts.Commands;
using Cyverex.ServiceManager.JsonScheme.Contracts.Schemes;
using Cyverex.ServiceManager.JsonScheme.Transformers.Contracts.Attributes;
using BasicInput = Cyverex.ServiceManager.JsonScheme.Contracts.BasicInput;

namespace Cyverex.ServiceManager.JsonScheme.Transformers.Actions;

[Action("addLink")]
internal class AddLinkActionTransformer : ActionTransformer
{
    public AddLinkActionTransformer(ISchemeRequestContext context) : base(context)
    {
    }

    /// <summary>
    /// Returns exactly what base.Create built. No bindings, response actions or visibility changes
    /// are added here.
    /// </summary>
    protected override CommandBarItem Create(ActionContracts.ActionInfo info)
    {
        var result = base.Create(info);

        return result;
    }
}
