/*
 * Renders a minimal HTML error page as the OWIN response, showing the "oauth.Error" value read
 * from the request context after HTML-encoding it.
 */
using System.Net;
using Microsoft.Owin.Diagnostics.Views;

namespace Cyverex.Api.Core.Contracts.Handlers.Views
{
    /// <summary>
    /// Error page template.
    /// </summary>
    internal sealed class ErrorPage : BaseView
    {
        public override void Execute()
        {
            Response.ContentType = "text/html";
            WriteLiteral(@"\r\n<!DOCTYPE html>\r\n<html xmlns=""http://www.w3.org/1999/xhtml"">
<head>
    <title>Authorize Error</title>
</head>
<body>
<p>Error" + WebUtility.HtmlEncode(Context.Get<string>("oauth.Error")) + @"</p>
</body>
</html>");
        }
    }
}
