/*
 * Runs Exchange Online cmdlets by posting a "microsoft.exo.invokeCommand" action for a tenant
 * through the request service. InvokeEnumAsync builds the action body, with the cmdlet name and
 * parameters nested under CmdletInput, adds optional timeout and anchor request options, and
 * returns the response as an enumerator. InvokeAsync calls InvokeEnumAsync and reads that
 * enumerator into a list. Both methods log a failure with the cmdlet name and rethrow the same
 * exception.
 */
namespace Cyverex.ServiceManager.Office365.Exchange
{
    using Cyverex.ServiceManager.Common.Contracts;
    using Cyverex.ServiceManager.Office365.Exchange.Contracts;
    using Cyverex.ServiceManager.Provider.Contracts;
    using Cyverex.ServiceManager.Provider.Contracts.Extensions;
    using Cyverex.ServiceManager.Provider.Contracts.SearchResults;
    using Cyverex.ServiceManager.Schema.Contracts.Models;
    using log4net;
    using Microsoft.Extensions.Primitives;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    /// <summary>
    /// A command invoker for Exchange Online
    /// </summary>
    /// <seealso cref="Cyverex.ServiceManager.Office365.Exchange.Contracts.IExoCommandInvoker" />
    public class CommandInvoker : IExoCommandInvoker
    {
        private readonly ILog logger;
        private readonly IRequestService requestService;

        /// <summary>
        /// Initializes a new instance of the <see cref="CommandInvoker" /> class.
        /// </summary>
        /// <param name="logger">The logger.</param>
        /// <param name="requestService">The request service.</param>
        public CommandInvoker(
            ILog logger,
            IRequestService requestService)
        {
            this.logger = logger;
            this.requestService = requestService;
        }

        /// <inheritdoc />
        public async Task<IEnumerable<GraphObject>> InvokeAsync(
            string tenantId,
            string cmdletName,
            Dictionary<string, object> parameters,
            string anchor = null,
            TimeSpan? timeout = default)
        {
            try
            {
                // A failure inside InvokeEnumAsync is logged there and logged again by this
                // method's catch before it reaches the caller.
                var res = await InvokeEnumAsync(tenantId, cmdletName, parameters, anchor, timeout);

                // Starts as an empty sequence so a null response gives the caller an empty result
                // rather than null.
                var enumerable = Enumerable.Empty<GraphObject>();

                if (res != null)
                {
                    var reader = new SearchResultReader(res);

                    // int.MaxValue is passed as the limit, so the count limit plays no part in
                    // practice and every item the reader yields is gathered into one list in
                    // memory.
                    enumerable = await reader.ToListAsync(int.MaxValue);
                }

                return enumerable;
            }
            catch (Exception e)
            {
                this.logger.Error($"Failed to invoke EXO command {cmdletName}", e);
                // A bare throw keeps the original exception and stack trace after logging.
                throw;
            }
        }

        /// <inheritdoc />
        public async Task<IGraphEnumerator> InvokeEnumAsync(
            string tenantId,
            string cmdletName,
            Dictionary<string, object> parameters,
            string anchor = null,
            TimeSpan? timeout = default)
        {
            try
            {
                // The action is addressed under the tenant's exchange segment, and the cmdlet
                // itself travels in the request body, not in the path.
                var path = GraphPath.Build(GraphPath.MsGraphTenants, tenantId, "exchange", "microsoft.exo.invokeCommand");

                var cmdletInput = new Dictionary<string, object>
                {
                    ["CmdletName"] = cmdletName,
                    ["Parameters"] = parameters,
                };

                var action = new Dictionary<string, object>
                {
                    ["CmdletInput"] = cmdletInput,
                };

                // Stays null when neither a timeout nor an anchor is given, so the request service
                // is called with no custom options.
                Dictionary<string, StringValues> options = null;

                if (timeout != null || !anchor.IsEmpty())
                {
                    options = new Dictionary<string, StringValues>();

                    if (timeout != null)
                    {
                        RequestExtension.AddTimeoutOption(options, (TimeSpan)timeout);
                    }

                    if (!anchor.IsEmpty())
                    {
                        // The anchor value is sent under the ExoHeaders.Anchor option name.
                        RequestExtension.AddOption(options, ExoHeaders.Anchor, anchor);
                    }
                }

                // The "as" cast yields null instead of throwing when the action result is not an
                // IGraphEnumerator, and InvokeAsync then returns an empty sequence.
                var res = await this.requestService
                    .ExecuteActionAsync(path, action, customOptions: options) as IGraphEnumerator;

                return res;
            }
            catch (Exception e)
            {
                this.logger.Error($"Failed to invoke EXO command {cmdletName}", e);
                throw;
            }
        }
    }
}
