/*
 * Turns one annotated action description into a command bar item for the client scheme. Convert
 * delegates to the overridable Create, which by default builds the item through
 * ConvertToCommandBarItem. That method copies the display fields and, through ParseActions, picks
 * either a navigation action string or an AjaxAction, never both. Afterwards Convert gives any
 * AjaxAction that has no response handlers a refresh on 200 or 204. The request context supplies
 * the scheme path used for URLs that do not depend on a selected object.
 */
using System.Linq;
using Cyverex.ServiceManager.JsonScheme.Annotations.Contracts.Actions;
using Cyverex.ServiceManager.JsonScheme.Contracts.Actions;
using Cyverex.ServiceManager.JsonScheme.Contracts.Commands;
using Cyverex.ServiceManager.JsonScheme.Contracts.Graphics;
using Cyverex.ServiceManager.JsonScheme.Contracts.Schemes;
using Cyverex.ServiceManager.JsonScheme.Paths;
using Cyverex.ServiceManager.JsonScheme.Strings;
using Cyverex.ServiceManager.JsonScheme.Transformers.Contracts;
using Cyverex.ServiceManager.JsonScheme.Transformers.Extentions;

namespace Cyverex.ServiceManager.JsonScheme.Transformers;

internal class ActionTransformer : IActionTransformer
{
    /// <summary>
    /// Protected, so overrides of Create can read the current scheme path too.
    /// </summary>
    protected readonly ISchemeRequestContext context;

    public ActionTransformer(ISchemeRequestContext context)
    {
        this.context = context;
    }

    public CommandBarItem Convert(ActionInfo info)
    {
        var result = Create(info);

        // Runs after Create so overrides get the same default. An action that already has
        // handlers, such as the 200 handler added for ShowResult, keeps them and gets no refresh.
        if (result?.AjaxAction is { Response: null or { Count: 0 } })
            result.AjaxAction.AddResponseAction("200,204", Paths.Actions.Refresh());

        return result;
    }

    protected virtual CommandBarItem Create(ActionInfo info)
    {
        return ConvertToCommandBarItem(info);
    }


    /// <summary>
    /// With fillActions false the item carries neither Action nor AjaxAction. DisabledCategories
    /// holds only the action's short Name, while Key uses FullName, which ActionsTransformer
    /// matches on when grouping.
    /// </summary>
    protected CommandBarItem ConvertToCommandBarItem(ActionInfo info, bool fillActions = true)
    {
        string action = null;
        AjaxAction ajaxAction = null;

        if (fillActions) ParseActions(info, out action, out ajaxAction);

        var result = new CommandBarItem
        {
            Multiselect = info.Multiselect, Text = info.DisplayName,
            Icon = new Icon { IconName = info.Icon }, Action = action, AjaxAction = ajaxAction, Key = info.FullName,
            CanCheck = false, DisabledCategories = new[] { info.Name }, DependsOnSelection = info.DependsOnSelection
        };

        // DependsOn states when the command is enabled, so the Disabled binding gets its negation.
        if (!string.IsNullOrWhiteSpace(info.DependsOn))
            result.AddBinding(nameof(CommandBarItem.Disabled), InverseExpression(info.DependsOn));

        return result;
    }

    /// <summary>
    /// Negates a binding expression by removing or adding a leading '!'. "isReady" becomes
    /// "!isReady", while "!isLocked" splits into "" and "isLocked", so "isLocked" is returned.
    /// </summary>
    private string InverseExpression(string expression)
    {
        var parts = expression.Split("!");
        if (parts[0] == string.Empty)
            return parts[1];
        return $"!{expression}";
    }

    private void ParseActions(ActionInfo info, out string action, out AjaxAction ajaxAction)
    {
        // An action counts as batch when its form declares a parameter named ids. Batch actions
        // target the scheme path instead of a selected object's path and skip the parameter form.
        var isBatch = info?.ActionForm?.Parameters?.Any(p => p.Name == "ids") == true;

        // Actions with Multiselect set target the bound {objectPath} placeholder, which is
        // resolved on the client against the selection.
        var objectPath = info.Multiselect.HasValue && !isBatch
            ? SchemeParts.GetApiPath("{objectPath}", info.Name)
            : SchemeParts.GetApiPath(context.Path, info.Name);
        ajaxAction = null;
        action = null;

        // Stream actions and actions with HideConfirmation get no description. Otherwise the
        // form's own description wins over the generic message, which is formatted with the
        // display name or, failing that, the name.
        var confirmationDescription = !info.IsStream.GetValueOrDefault() && !info.HideConfirmation.GetValueOrDefault()
            ? info.ActionForm.Description ??
              string.Format(Strings.Strings.ConfirmationMessage, info.DisplayName ?? info.Name)
            : null;

        // Actions with parameters open their form and return without an AjaxAction, so Convert
        // adds no refresh for them.
        if (info.HasParameters.GetValueOrDefault() && !isBatch)
        {
            if (info.Multiselect.HasValue)
                action = Paths.Actions.ShowAction($"{{objectPath}}/{info.FullName}");
            else
                action = Paths.Actions.ShowAction($"{context.Path}/{info.FullName}");

            return;
        }

        if (!string.IsNullOrEmpty(info.CustomView))
        {
            action = Paths.Actions.ShowClientComponent(info.CustomView);
            return;
        }

        ajaxAction = new AjaxAction()
        {
            Confirmation = new ConfirmationParameters
            {
                Title = info.ActionForm.Title,
                Description = confirmationDescription,
                OkText = info.ActionForm.OkText,
                CancelText = info.ActionForm.CancelText
            },
            IsStream = info.IsStream,
            IsBatch = isBatch
        };

        // A redirect URL replaces the API call entirely. Otherwise functions are read with GET and
        // other actions are sent with POST.
        if (string.IsNullOrEmpty(info?.ActionForm?.OkRedirectUrl))
        {
            ajaxAction.Url = objectPath;
            ajaxAction.Method = info.IsFunction.GetValueOrDefault() ? HttpMethods.GET : HttpMethods.POST;
        }
        else
        {
            ajaxAction.Url = info.ActionForm.OkRedirectUrl;
            ajaxAction.Method = HttpMethods.REDIRECT;
        }

        if (info.ShowResult == true)
            ajaxAction.AddResponseAction(200, BindableActions.ShowProps("objectPath"));
    }
}
