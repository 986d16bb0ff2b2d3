/*
 * Chainable helpers that set an ajax action's body and map response codes to action names. The
 * response map is created on first use.
 */
using System.Collections.Generic;
using Cyverex.ServiceManager.JsonScheme.Contracts.Actions;

namespace Cyverex.ServiceManager.JsonScheme.Transformers.Extentions
{
    public static class ResponseExtentions
    {
        public static AjaxAction AddBody(this AjaxAction ajaxAction, string body)
        {
            ajaxAction.Body = body;
            return ajaxAction;
        }

        public static AjaxAction AddResponseAction(this AjaxAction ajaxAction, string codes, string action)
        {
            ajaxAction.Response ??= new Dictionary<string, string>();

            // The first mapping for a code is kept, so adding 200 → "a" and then 200 → "b" leaves
            // "a".
            if (!ajaxAction.Response.ContainsKey(codes))
            {
                ajaxAction.Response[codes] = action;
            }

            return ajaxAction;
        }

        public static AjaxAction AddResponseAction(this AjaxAction ajaxAction, int code, string action)
        {
            // Integer codes become string keys, so 200 and "200" share one entry.
            return ajaxAction.AddResponseAction(code.ToString(), action);
        }
    }
}
