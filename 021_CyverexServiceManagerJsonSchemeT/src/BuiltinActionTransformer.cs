/*
 * Builds command bar items for an object list. CreateLeadingCommands yields, in order, Refresh, an
 * Add item when new-object actions exist, and Properties bound to the selected object.
 * CreateClosingCommands yields Delete only when deletion is supported. The Add item either opens a
 * form or client component directly for one action, or carries a submenu for several. Icon names
 * come from the injected ClientIcons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyverex.ServiceManager.JsonScheme.Annotations.Contracts.Actions;
using Cyverex.ServiceManager.JsonScheme.Contracts.Actions;
using Cyverex.ServiceManager.JsonScheme.Contracts.Commands;
using Cyverex.ServiceManager.JsonScheme.Contracts.Graphics;
using Cyverex.ServiceManager.JsonScheme.Paths;
using Cyverex.ServiceManager.JsonScheme.Strings;
using Cyverex.ServiceManager.JsonScheme.Themes;
using Cyverex.ServiceManager.JsonScheme.Transformers.Contracts;
using EnsureThat;

namespace Cyverex.ServiceManager.JsonScheme.Transformers;

internal class BuiltinActionTransformer : IBuiltinActionTransformer
{
    private readonly ClientIcons clientIcons;

    public BuiltinActionTransformer(ClientIcons clientIcons)
    {
        EnsureArg.IsNotNull(clientIcons, nameof(clientIcons));
        this.clientIcons = clientIcons;
    }

    /// <summary>
    /// As an iterator this runs only on enumeration; a null actions array counts as empty, so only
    /// Refresh and Properties are yielded.
    /// </summary>
    public IEnumerable<CommandBarItem> CreateLeadingCommands(string schemePath, NewObjectActionInfo[] actions)
    {
        yield return new CommandBarItem
            { Key = "Refresh", Text = Strings.Strings.Refresh, Icon = new Icon { IconName = clientIcons.Refresh }, Action = Paths.Actions.Refresh(), Split = true };

        var actionsLength = actions?.Length ?? 0;

        if (actionsLength > 0)
        {
            // The null-forgiving operator holds because actionsLength above zero implies actions
            // is not null.
            var firstAction = actions![0];

            // A first action without an icon falls back to the generic Add icon.
            var addCommand = new CommandBarItem
                { Key = "Add", Text = firstAction.DisplayName, Icon = new Icon { IconName = firstAction.Icon ?? clientIcons.Add } };

            if (actionsLength == 1)
            {
                var customView = actions[0].CustomView;
                // A blank or whitespace custom view shows the standard new-object form for the
                // scheme path; otherwise the named client component opens.
                var action = string.IsNullOrWhiteSpace(customView)
                    ? Paths.Actions.ShowNew(SchemeParts.GetNewFormPath(schemePath))
                    : Paths.Actions.ShowClientComponent(customView);
                addCommand.Action = action;
            }
            else
            {
                // With several types, the first one supplies the Add button's label and icon, and
                // all types become its submenu.
                IEnumerable<CommandBarItem>
                    subMenuProps = GetSubMenuProps(actions, schemePath);

                // Select is deferred, so the submenu items are built again each time SubMenuProps
                // is enumerated.
                addCommand.SubMenuProps = subMenuProps;
            }

            yield return addCommand;
        }

        yield return new CommandBarItem
        {
            Key = "Properties",
            Text = Strings.Strings.Properties,
            Icon = new Icon { IconName = clientIcons.Edit },
            Action = BindableActions.ShowProps("objectPath"),
            Multiselect = false,
            DependsOnSelection = true
        };
    }

    private static IEnumerable<CommandBarItem> GetSubMenuProps(NewObjectActionInfo[] actions, string schemePath)
    {
        CommandBarItem MapCommandBarItem(NewObjectActionInfo a)
        {
            var view = a.CustomView;
            // Unlike the single-action case, the form path also takes the action's Type, so each
            // entry opens the form for its own type; Type also becomes the item key.
            var action = string.IsNullOrWhiteSpace(view)
                ? Paths.Actions.ShowNew(SchemeParts.GetNewFormPath(schemePath, a.Type))
                : Paths.Actions.ShowClientComponent(view);

            return new CommandBarItem
            {
                Key = a.Type,
                Text = a.DisplayName,
                Icon = new Icon { IconName = a.Icon },
                Action = action
            };
        }

        // Every action becomes a submenu entry. With three types, the submenu shows all three.
        return actions.Select(MapCommandBarItem);
    }

    public IEnumerable<CommandBarItem> CreateClosingCommands(bool isDeleteSupported)
    {
        // The Delete item sends an HTTP DELETE to the bound object path after a confirmation
        // message formatted with the Delete text, and it works on multiple selected objects.
        if (isDeleteSupported)
            yield return new CommandBarItem
            {
                Key = "Delete",
                Text = Strings.Strings.Delete,
                Icon = new Icon { IconName = clientIcons.Delete },
                AjaxAction = new AjaxAction
                {
                    Url = BindablePaths.ObjectPath, Method = HttpMethods.DELETE,
                    Confirmation = new ConfirmationParameters
                    {
                        Description = string.Format(Strings.Strings.ConfirmationMessage,
                            Strings.Strings.Delete)
                    }
                },
                Multiselect = true,
                DependsOnSelection = true
            };
    }
}
