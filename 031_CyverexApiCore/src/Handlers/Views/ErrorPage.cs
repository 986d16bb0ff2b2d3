 /*
  * Minimal HTML error view that writes a fixed page whose paragraph shows the "oauth.Error" value
  * read from the OWIN context.
  */
 using Microsoft.Owin.Diagnostics.Views;
 using System.Security.Claims;
 
 namespace Cyverex.Api.Core.Handlers.Views {

  internal sealed class ErrorPage : BaseView {
   public override void Execute() {
    Response.ContentType = @"text/html";

    WriteLiteral(@"<!DOCTYPE html>
<html xmlns=""http://www.w3.org/1999/xhtml"">
<head>
    <title>Authorize Error</title>
</head>
<body>
<p>Error");
    Write(Context.Get<string>("oauth.Error"));
    WriteLiteral(@"</p>
</body>
</html>");
   }
  }
 }
