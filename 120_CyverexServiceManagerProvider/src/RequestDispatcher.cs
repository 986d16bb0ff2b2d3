/*
 * Sends each request through the policy engine's pre hook, then to the first provider that claims
 * it, then through the post hook. Graph providers serve entity requests, and singleton providers
 * serve get, stream, modify and execute requests that target a singleton. A pre hook can mark a
 * request handled, which skips the provider but still runs the post hook. On failure the request
 * is logged and checked for access errors, then the exception is rethrown. Batches run pre hooks
 * per nested request, withhold handled or failed ones from the provider, hand the rest to one
 * provider, then restore them before the post hooks.
 */
namespace Cyverex.ServiceManager.Provider
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Threading.Tasks;

    using Cyverex.ServiceManager.Common.Contracts.Dependency;
    using Cyverex.ServiceManager.Common.Contracts.Extensions;
    using Cyverex.ServiceManager.Configuration.Contracts;
    using Cyverex.ServiceManager.Policy.Contracts;
    using Cyverex.ServiceManager.Provider.Contracts;
    using Cyverex.ServiceManager.Provider.Contracts.Exceptions;
    using Cyverex.ServiceManager.Provider.Contracts.Requests;
    using Cyverex.ServiceManager.Schema.Contracts;

    using EnsureThat;

    using log4net;

    public class RequestDispatcher : IRequestDispatcher
    {
        private readonly ILog logger;

        /// <summary>
        /// Array order sets precedence: GetProvider returns the first provider whose IsResponsible
        /// accepts the request, so an earlier provider shadows any later one that would also match.
        /// </summary>
        private readonly IGraphProvider[] entityProviders;

        private readonly ISingletonProvider[] singletonProviders;

        private readonly IPolicyEngine policyEngine;

        /// <summary>
        /// Kept as a factory, so a checker instance is resolved only when a request fails with an
        /// access error.
        /// </summary>
        private readonly IFactory<IAccessibilityChecker> accessibilityChecker;

        /// <summary>
        /// Both provider factories are enumerated once here into arrays, so providers registered
        /// after construction are never consulted by this dispatcher.
        /// </summary>
        public RequestDispatcher(
            ISchema schema,
            IFactory<IGraphProvider> providers,
            IFactory<ISingletonProvider> singletonProviders,
            IFactory<IAccessibilityChecker> accessibilityChecker,
            IPolicyEngine policyEngine,
            ILog logger)
        {
            this.singletonProviders = singletonProviders.GetInstances().ToArray();
            this.entityProviders = providers.GetInstances().ToArray();
            this.policyEngine = policyEngine;
            this.accessibilityChecker = accessibilityChecker;
            this.logger = logger;
        }

        public async Task CreateAsync(CreateRequest request)
        {
            try
            {
                await this.policyEngine.PreCreateAsync(request);

                // A pre hook sets IsHandled when it has already produced the outcome itself; the
                // provider is then skipped, but the post hook below still runs.
                if (!request.IsHandled)
                {
                    await this.GetProvider(request).CreateAsync(request);
                }

                await this.policyEngine.PostCreateAsync(request);
            }
            catch (Exception ex)
            {
                // Error handling runs before the rethrow; if the accessibility check throws, its
                // exception leaves the method instead of the original one.
                await this.HadleProviderErrorAsync(request, ex);
                // A bare throw keeps the original stack trace.
                throw;
            }
        }

        public async Task DeleteAsync(DeleteRequest request)
        {
            try
            {
                await this.policyEngine.PreDeleteAsync(request);

                if (!request.IsHandled)
                {
                    await this.GetProvider(request).DeleteAsync(request);
                }

                await this.policyEngine.PostDeleteAsync(request);
            }
            catch (Exception ex)
            {
                await this.HadleProviderErrorAsync(request, ex);
                throw;
            }
        }

        public async Task ExecuteAsync(ActionRequest request)
        {
            try
            {
                await this.policyEngine.PreExecuteAsync(request);

                if (!request.IsHandled)
                {
                    // Only the singleton target is routed to singleton providers; every other
                    // target goes to graph providers, and Create, Delete, Search and Count never
                    // consult singleton providers at all.
                    if (request.TargetType == TargetType.Singleton)
                    {
                        await this.GetSingleton(request).ExecuteAsync(request);
                    }
                    else
                    {
                        await this.GetProvider(request).ExecuteAsync(request);
                    }
                }

                await this.policyEngine.PostExecuteAsync(request);
            }
            catch (Exception ex)
            {
                await this.HadleProviderErrorAsync(request, ex);
                throw;
            }
        }

        public async Task GetAsync(GetObjectRequest request)
        {
            try
            {
                await this.policyEngine.PreGetAsync(request);

                if (!request.IsHandled)
                {
                    if (request.TargetType == TargetType.Singleton)
                    {
                        await this.GetSingleton(request).GetAsync(request);
                    }
                    else
                    {
                        await this.GetProvider(request).GetAsync(request);
                    }
                }

                await this.policyEngine.PostGetAsync(request);
            }
            catch (Exception ex)
            {
                await this.HadleProviderErrorAsync(request, ex);
                throw;
            }
        }

        public async Task GetStreamAsync(GetEntityStreamRequest request)
        {
            try
            {
                await this.policyEngine.PreGetStreamAsync(request);

                if (!request.IsHandled)
                {
                    if (request.TargetType == TargetType.Singleton)
                    {
                        await this.GetSingleton(request).GetStreamAsync(request);
                    }
                    else
                    {
                        await this.GetProvider(request).GetStreamAsync(request);
                    }
                }

                await this.policyEngine.PostGetStreamAsync(request);
            }
            catch (Exception ex)
            {
                await this.HadleProviderErrorAsync(request, ex);
                throw;
            }
        }

        public async Task ModifyAsync(ModifyRequest request)
        {
            try
            {
                await this.policyEngine.PreModifyAsync(request);

                if (!request.IsHandled)
                {
                    if (request.TargetType == TargetType.Singleton)
                    {
                        await this.GetSingleton(request).ModifyAsync(request);
                    }
                    else
                    {
                        await this.GetProvider(request).ModifyAsync(request);
                    }
                }

                await this.policyEngine.PostModifyAsync(request);
            }
            catch (Exception ex)
            {
                await this.HadleProviderErrorAsync(request, ex);
                throw;
            }
        }

        public async Task SearchAsync(SearchRequest request)
        {
            try
            {
                await this.policyEngine.PreSearchAsync(request);

                if (!request.IsHandled)
                {
                    await this.GetProvider(request).SearchAsync(request);
                }

                await this.policyEngine.PostSearchAsync(request);
            }
            catch (Exception ex)
            {
                await this.HadleProviderErrorAsync(request, ex);
                throw;
            }
        }

        public async Task BatchAsync(BatchRequest request)
        {
            try
            {
                // Returns nested requests that a pre hook either handled or failed. They are taken
                // out so the provider never sees them, and they are put back afterwards.
                var manualRemoved = await this.BatchPrePolicyAsync(request);
                foreach (Request removed in manualRemoved)
                {
                    request.RemoveNestedRequest(removed.Id);
                }

                // When every nested request was removed, no provider is called, but the
                // post-policy step still runs.
                if (request.NestedRequests.Any())
                {
                    // Nested requests are always resolved against graph providers, even if they
                    // target a singleton, and any request with no provider throws
                    // ProviderNotFoundException. The query is lazy, so Count and First below each
                    // re-run IsResponsible over the items.
                    var providers = request.NestedRequests.Select(item => this.GetProvider(item)).Distinct();
                    // A batch must map to exactly one provider. For example, nested requests that
                    // resolve to two distinct providers make Count return 2, and the batch fails
                    // before any of them is sent.
                    if (providers.Count() > 1)
                    {
                        throw new NotSupportedException();
                    }

                    await providers.First().BatchAsync(request);
                }

                // Handled and failed requests are re-added so the response and the post hooks
                // cover the whole batch; failed ones are filtered out again in
                // BatchPostPolicyAsync.
                foreach (var item in manualRemoved)
                {
                    request.AddNestedRequest(item);
                }

                await this.BatchPostPolicyAsync(request);
            }
            catch (Exception ex)
            {
                await this.HadleProviderErrorAsync(request, ex);
                throw;
            }
        }

        public async Task CountAsync(CountRequest request)
        {
            try
            {
                await this.policyEngine.PreCountAsync(request);

                if (!request.IsHandled)
                {
                    await this.GetProvider(request).CountAsync(request);
                }

                await this.policyEngine.PostCountAsync(request);
            }
            catch (Exception ex)
            {
                await this.HadleProviderErrorAsync(request, ex);
                throw;
            }
        }

        /// <summary>
        /// Null requests are rejected by EnsureArg. When no provider accepts the request,
        /// ProviderNotFoundException carries the request path.
        /// </summary>
        private IGraphProvider GetProvider(Request request)
        {
            EnsureArg.IsNotNull(request);
            var provider = this.entityProviders.FirstOrDefault(item => item.IsResponsible(request));
            if (provider == null)
            {
                throw new ProviderNotFoundException(request.Path);
            }

            return provider;
        }

        /// <summary>
        /// Same first-match lookup as GetProvider, but over the singleton providers.
        /// </summary>
        private ISingletonProvider GetSingleton(Request request)
        {
            EnsureArg.IsNotNull(request);
            var provider = this.singletonProviders.FirstOrDefault(item => item.IsResponsible(request));
            if (provider == null)
            {
                throw new ProviderNotFoundException(request.Path);
            }

            return provider;
        }

        /// <summary>
        /// The batch-level pre hook runs first, and an exception from it fails the whole batch.
        /// After that, each nested request gets the pre hook matching its RequestType.
        /// </summary>
        private async Task<IList<Request>> BatchPrePolicyAsync(BatchRequest request)
        {
            await this.policyEngine.PreBatchAsync(request);

            List<Request> removed = new List<Request>();
            foreach (var nested in request.NestedRequests)
            {
                Task currentTask = null;
                // Each nested request is cast with as to the type its RequestType implies, so a
                // mismatched object reaches the hook as null.
                switch (nested.Type)
                {
                    case RequestType.Retrieve:
                        currentTask = this.policyEngine.PreGetAsync(nested as GetObjectRequest);
                        break;
                    case RequestType.Query:
                        currentTask = this.policyEngine.PreSearchAsync(nested as SearchRequest);
                        break;
                    case RequestType.Update:
                        currentTask = this.policyEngine.PreModifyAsync(nested as ModifyRequest);
                        break;
                    case RequestType.Create:
                        currentTask = this.policyEngine.PreCreateAsync(nested as CreateRequest);
                        break;
                    case RequestType.Delete:
                        currentTask = this.policyEngine.PreDeleteAsync(nested as DeleteRequest);
                        break;
                    case RequestType.Execute:
                        currentTask = this.policyEngine.PreExecuteAsync(nested as ActionRequest);
                        break;
                    case RequestType.Count:
                        currentTask = this.policyEngine.PreCountAsync(nested as CountRequest);
                        break;
                    default:
                        // This throw sits outside the try below, so an unsupported nested type
                        // fails the entire batch rather than just that entry.
                        throw new RequestNotSupportedException(nested.Type, nested.Path);
                }

                // Only exceptions surfaced when awaiting the hook's task are caught here; one
                // nested failure does not stop the loop over the rest.
                try
                {
                    await currentTask;
                    if (nested.IsHandled)
                    {
                        removed.Add(nested);
                    }
                }
                catch (Exception ex)
                {
                    this.logger.Warn($"Nested request pre-policy execution failed. Id: {nested.Id}.", ex);
                    // The failure is recorded as that nested request's status on the batch
                    // response. This is what later makes IsNestedFailed true and skips its post
                    // hook.
                    request.GetResponse().SetNestedStatus(nested.Id, ex);
                    // A request whose pre hook failed is withheld from the provider just like a
                    // handled one.
                    removed.Add(nested);
                }
            }

            return removed;
        }

        /// <summary>
        /// The batch-level post hook runs before the per-request ones, and an exception from it
        /// fails the whole batch.
        /// </summary>
        private async Task BatchPostPolicyAsync(BatchRequest request)
        {
            await this.policyEngine.PostBatchAsync(request);
            foreach (var nested in request.NestedRequests)
            {
                // Skips requests marked failed, whether by a pre hook here or by the provider
                // while it processed the batch. Requests that a pre hook handled are not marked
                // failed, so they still get their post hook.
                if (!request.GetResponse().IsNestedFailed(nested.Id))
                {
                    Task currentTask = null;
                    switch (nested.Type)
                    {
                        case RequestType.Retrieve:
                            currentTask = this.policyEngine.PostGetAsync(nested as GetObjectRequest);
                            break;
                        case RequestType.Query:
                            currentTask = this.policyEngine.PostSearchAsync(nested as SearchRequest);
                            break;
                        case RequestType.Update:
                            currentTask = this.policyEngine.PostModifyAsync(nested as ModifyRequest);
                            break;
                        case RequestType.Create:
                            currentTask = this.policyEngine.PostCreateAsync(nested as CreateRequest);
                            break;
                        case RequestType.Delete:
                            currentTask = this.policyEngine.PostDeleteAsync(nested as DeleteRequest);
                            break;
                        case RequestType.Execute:
                            currentTask = this.policyEngine.PostExecuteAsync(nested as ActionRequest);
                            break;
                        case RequestType.Count:
                            currentTask = this.policyEngine.PostCountAsync(nested as CountRequest);
                            break;
                        default:
                            throw new RequestNotSupportedException(nested.Type, nested.Path);
                    }

                    try
                    {
                        await currentTask;
                    }
                    catch (Exception ex)
                    {
                        this.logger.Warn($"Nested request post-policy execution failed. Id: {nested.Id}.", ex);
                        // A post-hook failure overwrites that nested request's status and does not
                        // stop the remaining post hooks.
                        request.GetResponse().SetNestedStatus(nested.Id, ex);
                    }
                }
            }
        }

        /// <summary>
        /// Called from every public method's catch block before the rethrow; it only logs and may
        /// escalate access errors.
        /// </summary>
        private async Task HadleProviderErrorAsync(Request request, Exception ex)
        {
            this.logger.Debug($"Request failed. Type: {request.Type} Path: {request.Path}", ex);
            // GetStatusCode is an extension that maps the exception to an HTTP status; only
            // Forbidden and Unauthorized trigger the accessibility check.
            var statusCode = ex.GetStatusCode();
            if (statusCode == HttpStatusCode.Forbidden || statusCode == HttpStatusCode.Unauthorized)
            {
                // A fresh checker is resolved from the factory for each failure and given the
                // request path rendered with ToString(true).
                await this.accessibilityChecker.GetInstance().CheckAndThrowAsync(request.Path.ToString(true));
            }
        }
    }
}
