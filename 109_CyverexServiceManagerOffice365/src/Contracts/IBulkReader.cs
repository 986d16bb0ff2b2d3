/*
 * Declares reading a set of items in batches, where PrepareUrl builds each request URL and props
 * lists the properties to fetch.
 */
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Office365.Contracts
{
    /// <summary>
    /// Provides functionality to read data in bulks.
    /// </summary>
    public interface IBulkReader
    {
        /// <summary>
        /// Results come back through the OnSuccess and OnError callbacks, each keyed by a string;
        /// flow defaults to Realtime.
        /// </summary>
        Task ReadBatchAsync(
            IEnumerable<string> items,
            Func<string, string> PrepareUrl,
            string[] props,
            Action<string, IEnumerable<GraphObject>> OnSuccess,
            Action<string, Exception> OnError,
            ExecutionFlow flow = ExecutionFlow.Realtime);
    }
}
