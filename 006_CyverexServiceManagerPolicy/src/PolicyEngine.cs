using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Policy.Enumerators;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Statistics.Contracts.Services;
using log4net;
using Microsoft.Extensions.Options;

namespace Cyverex.ServiceManager.Policy
{
    /// <summary>
    /// Runs the hooks of the registered policies for each request kind, in registration order.
    /// A policy runs only for the hooks it overrides, unless the configuration disables it or
    /// the request disables it by id. A Pre failure stops the request; a Post failure stops it
    /// only when the policy calls it critical, else it is logged.
    /// </summary>
    internal sealed class PolicyEngine : IPolicyEngine
    {
        private readonly ILog logger;
        private readonly Contracts.Policy[] policies;
        private readonly IQueryFactory queryFactory;
        private readonly IPerfCounterService perfCounterService;

        public PolicyEngine(IEnumerable<Contracts.Policy> policies, IOptions<PolicyOptions> options, IQueryFactory queryFactory, IPerfCounterService perfCounterService, ILog logger)
        {
            var disabled = options?.Value?.BuiltinPolicies?.Where(n => n.Disabled).Select(n => n.Id).ToHashSet() ?? new HashSet<Guid>();

            this.policies = policies.Where(n => !disabled.Contains(n.Id)).ToArray();
            this.queryFactory = queryFactory;
            this.perfCounterService = perfCounterService;
            this.logger = logger;
        }

        public Task PreGetAsync(GetObjectRequest request) => this.RunPreAsync(request, RequestType.Get, n => n.PreGetAsync(request));

        public Task PostGetAsync(GetObjectRequest request) => this.RunPostAsync(request, RequestType.Get, n => n.PostGetAsync(request));

        public Task PreSearchAsync(SearchRequest request) => this.RunPreAsync(request, RequestType.Search, n => n.PreSearchAsync(request));

        public async Task PostSearchAsync(SearchRequest request)
        {
            await this.RunPostAsync(request, RequestType.Search, n => n.PostSearchAsync(request));

            // The get policies run per object as the caller reads the results.
            var response = request.GetResponse();
            if (response != null && this.policies.Any(n => n.IsPostCallImplemented(RequestType.Get) && !request.IsPolicyDisabled(n.Id)))
            {
                response.SetResult(new PolicySearchResultEnumerator(this, this.queryFactory, request, response.Items, this.perfCounterService));
            }
        }

        public Task PreCreateAsync(CreateRequest request) => this.RunPreAsync(request, RequestType.Create, n => n.PreCreateAsync(request));

        public Task PostCreateAsync(CreateRequest request) => this.RunPostAsync(request, RequestType.Create, n => n.PostCreateAsync(request));

        public Task PreModifyAsync(ModifyRequest request) => this.RunPreAsync(request, RequestType.Modify, n => n.PreModifyAsync(request));

        public Task PostModifyAsync(ModifyRequest request) => this.RunPostAsync(request, RequestType.Modify, n => n.PostModifyAsync(request));

        public Task PreDeleteAsync(DeleteRequest request) => this.RunPreAsync(request, RequestType.Delete, n => n.PreDeleteAsync(request));

        public Task PostDeleteAsync(DeleteRequest request) => this.RunPostAsync(request, RequestType.Delete, n => n.PostDeleteAsync(request));

        public Task PreExecuteAsync(ActionRequest request) => this.RunPreAsync(request, RequestType.Action, n => n.PreExecuteAsync(request));

        public Task PostExecuteAsync(ActionRequest request) => this.RunPostAsync(request, RequestType.Action, n => n.PostExecuteAsync(request));

        public Task PreBatchAsync(BatchRequest request) => this.RunPreAsync(request, RequestType.Batch, n => n.PreBatchAsync(request));

        public Task PostBatchAsync(BatchRequest request) => this.RunPostAsync(request, RequestType.Batch, n => n.PostBatchAsync(request));

        public Task PreCountAsync(CountRequest request) => this.RunPreAsync(request, RequestType.Count, n => n.PreCountAsync(request));

        public Task PostCountAsync(CountRequest request) => this.RunPostAsync(request, RequestType.Count, n => n.PostCountAsync(request));

        public Task PreGetStreamAsync(GetEntityStreamRequest request) => this.RunPreAsync(request, RequestType.GetStream, n => n.PreGetStreamAsync(request));

        public Task PostGetStreamAsync(GetEntityStreamRequest request) => this.RunPostAsync(request, RequestType.GetStream, n => n.PostGetStreamAsync(request));

        private async Task RunPreAsync(Request request, RequestType type, Func<Contracts.Policy, Task> hook)
        {
            foreach (var policy in this.policies)
            {
                if (policy.IsPreCallImplemented(type) && !request.IsPolicyDisabled(policy.Id))
                {
                    await hook(policy);
                }
            }
        }

        private async Task RunPostAsync(Request request, RequestType type, Func<Contracts.Policy, Task> hook)
        {
            foreach (var policy in this.policies)
            {
                if (policy.IsPostCallImplemented(type) && !request.IsPolicyDisabled(policy.Id))
                {
                    try
                    {
                        await hook(policy);
                    }
                    catch (Exception ex) when (!policy.IsCriticalPostFailure(request, ex))
                    {
                        this.logger.Warn($"Policy {policy.Name} failed after the request. Type: {request.Type} Id: {request.Id}", ex);
                    }
                }
            }
        }
    }
}
