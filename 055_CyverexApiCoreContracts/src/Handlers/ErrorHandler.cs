using System.Threading.Tasks;
using Microsoft.Owin;
using Cyverex.Api.Core.Contracts.Handlers.Views;
using Cyverex.Graph.Common.Diagnostics;

namespace Cyverex.Api.Core.Contracts.Handlers
{
    /// <summary>
    /// Error handler for the application with global info.
    /// </summary>
    public sealed class ErrorHandler : OwinMiddleware
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ErrorHandler"/> class.
        /// </summary>
        /// <param name="next">Next handler.</param>
        public ErrorHandler(OwinMiddleware next)
            : base(next)
        {
        }

        /// <summary>
        /// Processes a request to analyze or modify the incoming request.
        /// </summary>
        /// <param name="context">Http context</param>
        /// <returns>Task</returns>
        public override async Task Invoke(IOwinContext context)
        {
            try
            {
                // Any exception from later middleware is caught here, so it never reaches the
                // host.
                await Next.Invoke(context);
            }
            catch (System.Exception ex)
            {
                Log.TraceWarning("Failed: {0}", ex);
                try
                {
                    // The error page is written to the same response; if headers were already sent
                    // this can fail, hence the inner catch.
                    context.Response.StatusCode = 500;
                    new ErrorPage().Execute(context);
                }
                catch (System.Exception ex2)
                {
                    // The second failure is only logged, so the request completes with whatever
                    // was already written.
                    Log.TraceWarning("Failed: {0}", ex2);
                }
            }
        }
    }
}
