/*
 * Interaction policy that serves the "versionHistory" navigation of an object from its history
 * path instead of from the object's own provider. Get requests lose a versionHistory expansion,
 * while search requests on that navigation are redirected to the path returned by IHistoryService.
 * Requests whose path starts with "history" are left alone by both handlers.
 */
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using log4net;
using System;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Backup.Policies
{
    internal sealed class VersionHistoryPolicy : Policy.Contracts.Policy
    {
        private readonly IHistoryService historyService;
        private readonly IRequestService requestService;

        public VersionHistoryPolicy(ILog logger, IHistoryService historyService, IRequestService requestService)
                : base(logger, PolicyType.Interaction, BuiltinPolicyId.VersionHistory)
        {
            this.historyService = historyService;
            this.requestService = requestService;
        }

        public override Task PreGetAsync(GetObjectRequest request)
        {
            // This drops the expansion so that get requests do not return versionHistory inline;
            // the navigation itself is answered by PreSearchAsync.
            if (this.IsApplied(request) && request.Attributes.IsExpanded("versionHistory"))
                request.Attributes.RemoveExpanded("versionHistory");

            return Task.CompletedTask;
        }

        public override async Task PreSearchAsync(SearchRequest request)
        {
            // The property name is compared case-sensitively, unlike the "history" literal checked
            // in IsApplied.
            if (this.IsApplied(request) && request is SearchNavigationRequest navRequest &&
                    navRequest.PropertyName.Equals("versionHistory"))
            {
                // Query the history of the requested resource.
                var historyPath = await this.historyService.GetHistoryPathAsync(request.Path.RemoveLastSegment());
                if (string.IsNullOrEmpty(historyPath))
                {
                    // An object with no history path gets an empty result, not an error.
                    request.SetEmptyResult();
                }
                else
                {
                    var response = await this.requestService.SearchAsync(
                        historyPath,
                        request.QueryOptions?.Attributes?.Selected,
                        request.QueryOptions?.Build(),
                        request.IsExternal ? ExecutionFlow.ProvidersOnly : ExecutionFlow.Complete);

                    request.SetResult(response.Items);
                }

                // The handler is claimed in both branches, so the navigation is marked handled
                // whether or not history exists.
                request.SetHandlerId(this.Id);
            }
        }

        private bool IsApplied(Request request)
        {
            // Any path whose first literal is "history", in any case, makes both handlers skip the
            // request.
            return !request.Path.FirstLiteral.Equals("history", StringComparison.OrdinalIgnoreCase);
        }
    }
}
