/*
 * Builds a full command bar for an entity set or a single entity. Each action is converted by the
 * transformer the factory picks for its full name, and null results are dropped. Actions sharing a
 * non-empty GroupName are folded into one submenu item placed where the group's first command
 * stood. The result is the built-in leading commands (only when new-object info exists), then
 * these commands, then the built-in closing commands.
 */
using System.Linq;
using Cyverex.ServiceManager.JsonScheme.Annotations.Contracts.Actions;
using Cyverex.ServiceManager.JsonScheme.Contracts.Commands;
using Cyverex.ServiceManager.JsonScheme.Contracts.Schemes;
using Cyverex.ServiceManager.JsonScheme.Transformers.Contracts;
using EnsureThat;
using MoreLinq.Extensions;

namespace Cyverex.ServiceManager.JsonScheme.Transformers;

public class ActionsTransformer : IActionsTransformer
{
    private readonly IActionTransformerFactory actionTransformersFactory;
    private readonly IBuiltinActionTransformer builtinActionTransformer;
    private readonly ISchemeRequestContext context;

    public ActionsTransformer(
        IActionTransformerFactory actionTransformersFactory,
        IBuiltinActionTransformer builtinActionTransformer,
        ISchemeRequestContext context)
    {
        EnsureArg.IsNotNull(actionTransformersFactory, nameof(actionTransformersFactory));
        EnsureArg.IsNotNull(builtinActionTransformer, nameof(builtinActionTransformer));
        EnsureArg.IsNotNull(context, nameof(context));
        this.actionTransformersFactory = actionTransformersFactory;
        this.builtinActionTransformer = builtinActionTransformer;
        this.context = context;
    }

    public CommandBar Convert(EntitySetActionsInfo actionsInfo)
    {
        if (actionsInfo == null)
            return null;

        var actionInfo = actionsInfo.Actions;
        // Grouping keeps group names in first-appearance order, and actions keep their order
        // within each group.
        var positionGroups = actionInfo.GroupBy(a => a.GroupName);
        var placedCommands = actionInfo
            .Select(a => actionTransformersFactory.Create(a.FullName).Convert(a))
            .Where(a => a != null)
            .ToList();

        foreach (var positionGroup in positionGroups)
            if (!string.IsNullOrEmpty(positionGroup.Key))
            {
                // Matches group members to their converted items by FullName equal to Key, so
                // actions whose transformer returned null are left out.
                var group = positionGroup.ToList().Join(placedCommands, action => action.FullName,
                    cmdItem => cmdItem.Key, (action, cmdItem) => cmdItem);

                if (group.Any())
                {
                    // The group item takes the first member's icon before the next step clears
                    // member icons, so this order matters.
                    var groupCommand = new CommandBarItem
                    {
                        Key = positionGroup.Key, Text = positionGroup.Key, SubMenuProps = group,
                        Icon = group.FirstOrDefault()?.Icon
                    };

                    group.ForEach(g => g.Icon = null);

                    // Example: [A, B, C] with B and C in group More becomes [A, More, B, C] after
                    // the insertion and [A, More] once the members are removed.
                    var placeIndex = placedCommands.IndexOf(group.First());
                    placedCommands.Insert(placeIndex, groupCommand);

                    placedCommands = placedCommands.Except(group).ToList();
                }
            }

        return new CommandBar
        {
            Items =
                (actionsInfo.NewObjectActionsInfo != null
                    ? builtinActionTransformer.CreateLeadingCommands(context.Path, actionsInfo.NewObjectActionsInfo)
                    : Enumerable.Empty<CommandBarItem>()).Concat(placedCommands).Concat(
                    builtinActionTransformer.CreateClosingCommands(actionsInfo.IsDeleteSupported))
        };
    }

    public CommandBar Convert(EntityActionsInfo info)
    {
        // Passing null new-object info means a single entity gets no Refresh, Add or Properties
        // commands, only its own actions and Delete.
        return Convert(new EntitySetActionsInfo(info.Actions, info.IsDeleteSupported, null));
    }
}
