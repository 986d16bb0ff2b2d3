/*
 * Gathers the data for one request: its id, the initiating principal, where it came from, two
 * option sets and an execution context.
 */
using Cyverex.ServiceManager.Common.Contracts;
using Microsoft.Extensions.Primitives;
using System.Collections;
using System.Collections.Generic;
using System.Security.Claims;

namespace Cyverex.ServiceManager.Provider.Contracts.Requests
{
    public class RequestContext
    {
        public string Id { get; set; }
        public ClaimsPrincipal Initiator { get; set; }
        /// <summary>
        /// RequestSource is a flags enum, so one request can carry several sources, such as
        /// Internal | Admin.
        /// </summary>
        public RequestSource Source { get; set; }
        public IDictionary<string, StringValues> CustomOptions { get; set; }
        public IDictionary<string, StringValues> ClientOptions { get; set; }
        public IExecutionContext ExecutionContext { get; set; }
    }
}
