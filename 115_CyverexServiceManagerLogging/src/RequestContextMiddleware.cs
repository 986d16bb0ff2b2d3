/*
 * ASP.NET Core middleware that names each request's logging context after its trace identifier and
 * can log the request body at debug level. It then runs the rest of the pipeline inside an
 * execution-context scope keyed by the caller's remote address, or by the trace identifier when
 * there is none. The scope is disposed once the next delegate completes.
 */
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Service.Contracts;
using log4net;
using Microsoft.AspNetCore.Http;
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Logging
{
    internal sealed class RequestContextMiddleware
    {
        private readonly RequestDelegate requestDelegate;
        private readonly ILoggerContext loggerContext;
        private readonly IExecutionContextService executionService;
        private readonly ILog logger;
        /// <summary>
        /// Body logging needs both this static flag and debug logging to be enabled.
        /// </summary>
        private static bool logRequestBody = false;

        public RequestContextMiddleware(ILog logger, RequestDelegate requestDelegate, 
            IExecutionContextService executionService, ILoggerContext loggerContext)
        {
            this.loggerContext = loggerContext;
            this.requestDelegate = requestDelegate;
            this.executionService = executionService;
            this.logger = logger;
        }

        public async Task Invoke(HttpContext httpContext)
        {
            loggerContext.SetName("RQ_" + httpContext.TraceIdentifier);

            if (logRequestBody && logger.IsDebugEnabled)
            {
                // Buffering lets the body be read here and rewound. The reader leaves the stream
                // open, and the reset below returns it to the start for later middleware.
                httpContext.Request.EnableBuffering();

                httpContext.Request.Body.Position = 0;
                using (var reader = new StreamReader(httpContext.Request.Body, Encoding.UTF8, false, 1024, true))
                {
                    var body = await reader.ReadToEndAsync();
                    logger.Debug($"Request path: {httpContext.Request.Path} Body: {body}");

                    httpContext.Request.Body.Position = 0;
                }
            }

            // Because the remote address comes first, requests from one address share a
            // correlation id.
            var correlationId = httpContext.Connection?.RemoteIpAddress?.ToString() ?? httpContext.TraceIdentifier;
            using (executionService.Set(correlationId, httpContext.TraceIdentifier, true))
            {
                await requestDelegate.Invoke(httpContext);
            }
        }
    }
}
