/*
 * Fills a button's ajax action from action metadata. It builds the URL, picks the HTTP method and
 * serializes the body with the request context's serializer, then returns the action so response
 * handlers can be chained.
 */
using Cyverex.ServiceManager.JsonScheme.Annotations.Content;
using Cyverex.ServiceManager.JsonScheme.Annotations.Contracts.Actions;
using Cyverex.ServiceManager.JsonScheme.Contracts.Actions;
using Cyverex.ServiceManager.JsonScheme.Contracts.BasicInput;
using Cyverex.ServiceManager.JsonScheme.Contracts.Schemes;
using Cyverex.ServiceManager.JsonScheme.Paths;

namespace Cyverex.ServiceManager.JsonScheme.Transformers.Extentions
{
    public static class ButtonExtentions
    {
        public static AjaxAction AddAjaxAction(this Button button, ActionInfo info, object body,
            ISchemeRequestContext context, HttpMethods? method = null)
        {
            var isLinkObjetAction = info is LinkObjectActionInfo;
            // Actions that depend on the selection use the "{objectPath}" placeholder instead of
            // the current path, except link-object actions, which keep the context path.
            var url = info.DependsOnSelection == true && !isLinkObjetAction
                ? SchemeParts.GetApiPath("{objectPath}", info.Name)
                : SchemeParts.GetApiPath(context.Path, info.Name);

            // An existing action is reused, so any response entries it already has are kept.
            button.AjaxAction ??= new AjaxAction();
            // An explicit method wins; otherwise actions with parameters use POST and the rest use
            // GET.
            button.AjaxAction.Method = method ?? (info.HasParameters == true ? HttpMethods.POST : HttpMethods.GET);
            button.AjaxAction.Url = url;
            button.AjaxAction.Body = context.Serializer.Serialize(body);
            return button.AjaxAction;
        }
    }
}
