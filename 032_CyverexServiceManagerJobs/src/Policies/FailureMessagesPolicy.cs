/*
 * Answers searches that navigate to an execution record's failureMessages by querying the message
 * collection directly. Before the search runs, the policy marks itself as the request's handler
 * and loads the parent execution record's id and executionPath. It then builds a filter that keeps
 * messages whose executionPath starts with that path and whose severity is error or warning. The
 * caller's own filter is ANDed on, the caller's other query options are kept, and the resulting
 * items are set as the request's result.
 */
namespace Cyverex.ServiceManager.Jobs.Policies
{
    using Cyverex.ServiceManager.Provider.Contracts;
    using Cyverex.ServiceManager.Provider.Contracts.Query;
    using Cyverex.ServiceManager.Provider.Contracts.Requests;
    using Cyverex.ServiceManager.Provider.Contracts.SearchResults;
    using Cyverex.ServiceManager.Schema.Contracts;
    using Cyverex.ServiceManager.Schema.Contracts.Constants;
    using Cyverex.ServiceManager.Schema.Contracts.Extensions;
    using Cyverex.ServiceManager.Schema.Contracts.Models;
    using Microsoft.OData.Edm;
    using Cyverex.ServiceManager.Policy.Contracts;
    using log4net;
    using System.Linq;
    using System.Threading.Tasks;

    internal sealed class FailureMessagesPolicy : Policy
    {
        /// <summary>
        /// Resolved once at construction; each incoming navigation request's property is compared
        /// with it by reference.
        /// </summary>
        private readonly IEdmNavigationProperty failureMessagesProperty;
        private readonly IRequestService requestService;

        public FailureMessagesPolicy(ILog logger,
            ISchema schema,
            IRequestService requestService)
                : base(logger, PolicyType.Interceptor, BuiltinPolicyId.FailureMessages)
        {
            var executionHandle = schema.GetEntityType("cyverex.graph.executionRecord");
            this.failureMessagesProperty = schema.GetNavigationProperty(executionHandle, "failureMessages");
            this.requestService = requestService;
        }

        public override async Task PreSearchAsync(SearchRequest request)
        {
            if (request is SearchNavigationRequest navRequest)
            {
                // Only navigation on this exact property is handled; every other search passes
                // through untouched.
                if (navRequest?.Property == failureMessagesProperty)
                {
                    request.SetHandlerId(Id);
                    // Dropping the last segment, the failureMessages navigation, leaves the path
                    // of the execution record that owns the messages.
                    IRequestPath execution = request.Path.RemoveLastSegment();

                    // Only id and executionPath are fetched, the two values the ExecutionPath is
                    // built from.
                    var executionObj = await this.requestService.GetAsync(execution.ToString(true), new[] { "id", "executionPath" });
                    ExecutionPath execPath = new ExecutionPath(
                        executionObj.Get<string>("executionPath", null),
                        executionObj.GetId());
                    // startswith matches this execution's messages and also any whose
                    // executionPath extends this path.
                    var filter = $"startswith({"executionPath"}, '{execPath.Path}') "
                        + $"and ({"severity"} eq '{severity.@error}' or {"severity"} eq '{severity.warning}')";

                    request.SetResult(await SearchMessagesAsync(request, filter));
                }
            }
        }

        private async Task<IGraphEnumerator> SearchMessagesAsync(SearchRequest request, string filter)
        {

            if (request.QueryOptions.Filter != null)
            {
                // The parentheses stop or-clauses in the caller's filter from loosening the
                // policy's terms. For example, a caller filter "a or b" becomes "(policy terms)
                // and (a or b)".
                filter = $"({filter}) and ({request.QueryOptions.Filter})";
            }

            // Existing filter options are dropped because the combined string already holds the
            // caller's filter, so exactly one filter option is sent.
            var query = request.QueryOptions.Build().Where(a => a is not FilterOption).ToList();
            query.Add(new FilterOption(filter));
            // The query runs against the messages collection rather than the navigation path.
            var result = await this.requestService.SearchAsync(GraphPath.Messages, options: query);

            return result.Items;
        }
    }
}
