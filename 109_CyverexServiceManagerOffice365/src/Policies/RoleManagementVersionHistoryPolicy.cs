/*
 * Replaces the result of a multi-target "versionHistory" navigation from a unified role definition
 * with that role's change records, after the normal search has run. PostSearchAsync matches the
 * request and passes it to SearchLinkedChangeRecords. That method reads the role itself, collects
 * any change records embedded in it, then searches the change-record type for records tagged with
 * the role's template id in the target tenant. The combined list becomes the request's result, and
 * the policy's Id is recorded as its handler.
 */
using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Provider.Contracts.SearchResults;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;

using log4net;
using Microsoft.OData.Edm;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Office365.Policies
{
    internal sealed class RoleManagementVersionHistoryPolicy :
        Policy.Contracts.Policy
    {
        private readonly IEdmEntityType _unifiedRoleDefinitionType;


        private readonly IRequestService _requestService;
        private readonly ITenantService _tenantService;

        public RoleManagementVersionHistoryPolicy(IRequestService requestService, ITenantService tenantService, ILog logger,
            ISchema schema)
            : base(logger, default(PolicyType), BuiltinPolicyId.RoleManagementVersionHistory)
        {
            _requestService = requestService;
            _tenantService = tenantService;
            _unifiedRoleDefinitionType = schema.GetEntityType("microsoft.graph.unifiedRoleDefinition");

        }
        public override async Task PostSearchAsync(SearchRequest request)
        {
            // All four conditions must hold; any other search keeps the result it already has.
            if (request is SearchNavigationRequest searchNavigationRequest
                && searchNavigationRequest.IsMultiTarget
                && searchNavigationRequest.PropertyName == "versionHistory"
                && searchNavigationRequest.Path.GetEntityPath().EntityType == _unifiedRoleDefinitionType
                )
            {
                var vhRreader = await SearchLinkedChangeRecords(searchNavigationRequest);
                // A null enumerator means the role has no template id, so the request is left
                // unchanged.
                if (vhRreader is not null)
                {
                    request.SetResult(vhRreader);
                    request.SetHandlerId(Id);
                }
            }
        }

        private async Task<IGraphEnumerator> SearchLinkedChangeRecords(
            SearchNavigationRequest request)
        {
            const string changeRecordName = "cyverex.graph.changeRecord";

            var changeRecordSearchListReader = new List<GraphObject>();

            // The navigation's order, top and filters are cleared so they do not constrain the
            // read of the parent role itself; First throws if that read returns nothing.
            var role = (await this._requestService.ReadAsync(request.Path,
                request.QueryOptions
                .WithOrder(null).WithTop(null).WithFilters(null))).First();

            var roleTemplateId = role.Get("templateId", string.Empty);

            if (!string.IsNullOrEmpty(roleTemplateId))
            {
                if (role.Get("changeRecords") is IEnumerable<GraphObject> embeddedChangeRecords)
                {
                    changeRecordSearchListReader.AddRange(embeddedChangeRecords);
                }

                var targetTenantId = (await _tenantService.GetTargetTenantAsync()).Id;

                // For a template id abc, the searched effectiveGroupId value is
                // UniRoleTemplateTag:<abc>.
                var query = SearchQuery.Factory.Create().Term("effectiveGroupId",$"UniRoleTemplateTag:<{roleTemplateId}>");
                var searchRequest = this._requestService.CreateSearchRequest(changeRecordName,
                    query, new QueryOptions().WithFilters("tenantId eq " + targetTenantId));

                searchRequest.Attributes.AddSelected("id", "effectiveChangeDateTime", "*");

                // Only the records themselves are used, so no total count is requested.
                searchRequest.QueryOptions.Count = false;
                searchRequest.HandlerId = Id;

                var response = await _requestService.ExecuteAsync(searchRequest);
                changeRecordSearchListReader.AddRange(response.GetContent());

                // Embedded records come first, then search hits; the caller's selected attributes
                // and top shape what the enumerator yields.
                return new DynamicObjectEnumerator(changeRecordSearchListReader, changeRecordName,
                    request.Attributes.Selected, request.QueryOptions.Top);
            }

            return default;
        }

    }
}
