/*
 * Contract for running a named cmdlet for a tenant with a parameter dictionary, returning either a
 * sequence of GraphObjects or an IGraphEnumerator over the results. Both methods take an optional
 * anchor and timeout, each defaulting to null.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Provider.Contracts.SearchResults;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Office365.Exchange.Contracts
{
    // Wrapper interface to provide PowerShell cmdlet operations
    public interface IExoCommandInvoker
    {
        Task<IEnumerable<GraphObject>> InvokeAsync(
            string tenantId,
            string cmdletName,
            Dictionary<string, object> parameters,
            string anchor = null,
            TimeSpan? timeout = null);

        Task<IGraphEnumerator> InvokeEnumAsync(
            string tenantId,
            string cmdletName,
            Dictionary<string, object> parameters,
            string anchor = null,
            TimeSpan? timeout = null);
    }
}
