/*
 * Declares a factory that builds readers for one URL or several. Each reader is shaped by a
 * filter, the requested attributes or properties, and an execution flow that defaults to system
 * policies.
 */
using Cyverex.ServiceManager.Provider.Contracts.Models;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Microsoft.Extensions.Primitives;

namespace Cyverex.ServiceManager.Provider.Contracts.Reader
{
    public interface IReaderFactory
    {
        IGraphReader CreateReader(string url, string filter, IEnumerable<string> attributes, QueryOption[] extraOptions = null, IDictionary<string, StringValues> headers = null, ExecutionFlow flow = ExecutionFlow.SystemPolicies);
        IPageReader CreateParallelReader(string url, string filter, IEnumerable<string> attributes, QueryOption[] extraOptions = null, IDictionary<string, StringValues> headers = null, ExecutionFlow flow = ExecutionFlow.SystemPolicies);
        /// <summary>
        /// Batch readers take several URLs and use a page size of 500 unless one is given. The
        /// Start variant returns its reader through a task.
        /// </summary>
        IBatchReader CreateBatchReader(string[] urls, string filter, int pageSize = 500, string[] props = null, ExecutionFlow flow = ExecutionFlow.SystemPolicies, string[] expand = null);
        Task<IBatchReader> StartBatchReadAsync(string[] urls, string filter, int pageSize = 500, string[] props = null, ExecutionFlow flow = ExecutionFlow.SystemPolicies, string[] expand = null);
    }
}
