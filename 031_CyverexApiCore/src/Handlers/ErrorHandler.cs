 /*
  * Wraps the rest of the OWIN pipeline so that an exception from later middleware is logged as a
  * warning and answered with status 500 and an error page.
  */
 using Cyverex.Api.Core.Extensions;
 using Cyverex.Api.Core.Handlers.Views;
 using Cyverex.Graph.Common.Diagnostics;
 using Microsoft.Owin;
 using System;
 using System.Threading.Tasks;
 
 namespace Cyverex.Api.Core.Handlers {

  public sealed class ErrorHandler : OwinMiddleware {
   public ErrorHandler(OwinMiddleware next) : base(next) {
   }

   public override async Task Invoke(IOwinContext context) {
    try {
     await Next?.Invoke(context);
    } catch(Exception e) {
     Log.TraceWarning("Failed: {0}", e);
     // Errors while writing the 500 response are only logged, so nothing escapes this middleware.
     try {
      context.Response.StatusCode = 500;
      new ErrorPage().Execute(context);
     } catch(Exception errorException) {
      Log.TraceWarning("Failed: {0}", errorException);
     }
     return;
    }
   }
  }
 }
