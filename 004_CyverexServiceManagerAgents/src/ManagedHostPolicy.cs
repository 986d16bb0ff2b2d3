/*
 * Applies extra handling to create, modify and delete requests whose entity type is the
 * managed-host type or derives from it; other requests pass through untouched. On create, it
 * validates the embedded credential and may attach the id of a stored credential with the same
 * name and password. It then asks the host management service for host details and copies them
 * onto the new host. On modify, it only validates the credential. Deletion spans two calls:
 * PreDeleteAsync stores the host's credential and agent ids as policy data on the request, and
 * PostDeleteAsync reads them back to delete those records.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Agents.Constants;
using Cyverex.ServiceManager.Agents.Contracts;
using Cyverex.ServiceManager.Agents.Extensions;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.PowerShell.Contracts.Exceptions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Service.Contracts;
using log4net;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Agents
{
    internal sealed class ManagedHostPolicy : Policy.Contracts.Policy
    {
        private readonly IRequestService _requestService;
        private readonly IEdmEntityType _managedHostType;
        private readonly IHostManagementService _hostManagementService;

        public ManagedHostPolicy(ILog logger, ISchema schema, IHostManagementService hostManagementService, IRequestService requestService)
            : base(logger, Policy.Contracts.PolicyType.EnforcerBeforeCU, Policy.Contracts.BuiltinPolicyId.ManagedHost)
        {
            // Resolved once at construction and reused by IsManagedHostRequest for every request.
            _managedHostType = schema.GetEntityType("cyverex.graph.managedHost");
            _requestService = requestService;
            _hostManagementService = hostManagementService;
        }
        public override async Task PreCreateAsync(CreateRequest request)
        {
            if(!IsManagedHostRequest(request))
            {
                return;
            }
            GraphObject host = request.Item;
            passwordCredential? credential = host.Get<passwordCredential?>("credentials");
            if (credential != null)
            {
                ValidateCredential(credential);

                // A credential sent without an id is matched against stored credentials, so the
                // host can point at an existing record.
                if(string.IsNullOrEmpty(credential.id))
                {
                    // The name is passed through UriHelper.EscapeValue before being quoted inside
                    // the OData filter, and the filter also limits the type to managedHost or
                    // activeDirectory.
                    string nameFilter = $"name eq '{UriHelper.EscapeValue(credential.name)}'";
                    nameFilter += $" and ({"type"} eq '{credentialType.managedHost}' or {"type"} eq 'activeDirectory')";
                    GraphObject? existingCredential = (await _requestService.SearchAllAsync(GraphPath.Credentials, null, new QueryOption[]
                    {
                        new FilterOption(nameFilter)
                    }, ExecutionFlow.Reader))
                        .FirstOrDefault(item => item.Get<string>("password", string.Empty) == credential.password);
                    if(existingCredential != null)
                    {
                        credential.SetId(existingCredential.GetId());
                    }
                }

                // Any failure to reach the host is logged and swallowed, so the create goes ahead
                // with the caller's values. Only ShellAccessDeniedException is rethrown, which
                // fails the create.
                try
                {
                    // The host name is the one in the request, read before the returned name can
                    // overwrite it below.
                    ManagedHostInfo? hostInfo = await _hostManagementService.GetHostInfoAsync(host.GetName(), credential.GetName(), credential.Get<string>("password"));
                    if (hostInfo != null)
                    {
                        // Each string field is copied only when non-empty, so a blank answer keeps
                        // the caller's value. IpAddresses is only checked for null, so an empty
                        // collection still replaces the stored one.
                        if (!string.IsNullOrEmpty(hostInfo.SystemId))
                        {
                            host.Set("id", hostInfo.SystemId);
                        }
                        if (!string.IsNullOrEmpty(hostInfo.Name))
                        {
                            host.SetName(hostInfo.Name);
                        }
                        if (!string.IsNullOrEmpty(hostInfo.Domain))
                        {
                            host.Set("domain", hostInfo.Domain);
                        }
                        if(!string.IsNullOrEmpty(hostInfo.Forest))
                        {
                            host.Set("forest", hostInfo.Forest);
                        }
                        if(hostInfo.IpAddresses != null)
                        {
                            host.Set("ipAddresses", hostInfo.IpAddresses);
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Warn($"Failed to connect to host '{host.GetName()}'", ex);
                    if(ex is ShellAccessDeniedException)
                    {
                        throw;
                    }
                }
            }
        }
        public override Task PreModifyAsync(ModifyRequest request)
        {
            // Only UpdateEntityRequest carries an item to inspect; other modify request kinds are
            // not checked.
            if (IsManagedHostRequest(request) && request is UpdateEntityRequest updateRequest)
            {
                var credential = updateRequest.Item.Get<passwordCredential?>("credentials");
                if (credential != null)
                {
                    ValidateCredential(credential);
                }
            }
            return Task.CompletedTask;
        }
        public override async Task PreDeleteAsync(DeleteRequest request)
        {
            if(!IsManagedHostRequest(request))
            {
                return;
            }
            // The linked ids are read now and kept as policy data so PostDeleteAsync can use them
            // after the host is deleted. Only "id" is selected for each link. If anything here
            // throws, the error is logged, no policy data is set, and the post-delete cleanup does
            // nothing.
            try
            {
                GraphObject policyData = new();
                policyData.Set("credentials", await _requestService.TryGetAsync(GraphPath.Build(request.Path.ToString(true), "credentials"), new[] { "id" }, null, ExecutionFlow.PolicyEnforcer, true));
                policyData.Set("agent", await _requestService.TryGetAsync(GraphPath.Build(request.Path.ToString(true), "agent"), new[] { "id" }, null, ExecutionFlow.PolicyEnforcer, true));
                request.SetPolicyData(Id, policyData);
            }
            catch (Exception ex)
            {
                logger.Warn($"Failed to handle managed host pre-delete action", ex);
            }
        }
        public override async Task PostDeleteAsync(DeleteRequest request)
        {
            if (!IsManagedHostRequest(request))
            {
                return;
            }
            // Missing or non-GraphObject policy data yields null, and the cleanup is skipped.
            GraphObject? policyData = request.GetPolicyData(Id) as GraphObject;
            if (policyData != null)
            {
                // The credential is handled before the agent. Both helpers catch their own errors,
                // so a failed credential delete does not stop the agent delete.
                GraphObject? credential = policyData.Get<GraphObject>("credentials");
                if(credential != null)
                {
                    await DeleteCredentialAsync(credential.GetId());
                }
                GraphObject? agent = policyData.Get<GraphObject>("agent");
                if (agent != null)
                {
                    await DeleteAgentAsync(agent.GetId());
                }
            }
        }

        /// <summary>
        /// Rejects a credential whose password is null with BadRequestException. An empty password
        /// passes this check. The credential is changed in place: an undefined type becomes
        /// managedHost, and a missing object type becomes passwordCredential. These defaults
        /// therefore travel with the request item.
        /// </summary>
        private void ValidateCredential(passwordCredential credentials)
        {
            if(credentials.Get<string>("password") == null)
            {
                throw new BadRequestException(Errors.ManagedHost_CredsInvalid);
            }
            if(credentials.Get<credentialType>("type") == credentialType.undefined)
            {
                credentials.Set("type", credentialType.managedHost);
            }
            if (credentials.GetObjectType() == null)
            {
                credentials.SetObjectType("cyverex.graph.passwordCredential");
            }
        }
        private async Task DeleteCredentialAsync(string credentialsId)
        {
            try
            {
                // The credential's connectedSystems navigation lists the systems still using it.
                // If any come back, their object names are logged and the credential is kept.
                var users = await _requestService.SearchAllAsync(GraphPath.Build(GraphPath.Credentials, credentialsId, "connectedSystems"), new[] { "objectName" }, null, ExecutionFlow.Reader);
                if(users.Any())
                {
                    string userNames = string.Join(", ", users.Select(item => item.GetObjectName()));
                    logger.Info($"Credentials {credentialsId} won't be deleted due to existing refs : {userNames}");
                    return;
                }
                logger.Info($"Deleting credential {credentialsId}.");
                // Runs only when no connected system was found. Errors from the search or the
                // delete are logged, not rethrown.
                await _requestService.DeleteAsync(GraphPath.Build(GraphPath.Credentials, credentialsId), ExecutionFlow.Reader);
            }
            catch (Exception ex)
            {
                logger.Warn($"Failed to delete credentials entity: {credentialsId}", ex);
            }
        }
        private async Task DeleteAgentAsync(string agentId)
        {
            try
            {
                logger.Info($"Deleting agent record {agentId}.");
                // Failures are logged as warnings and do not fail the overall delete request.
                await _requestService.DeleteAsync(GraphPath.Build(GraphPath.Agents, agentId), ExecutionFlow.Reader);
            }
            catch (Exception ex)
            {
                logger.Warn($"Failed to delete agent entity: {agentId}", ex);
            }
        }
        private bool IsManagedHostRequest(Request request)
        {
            // A type derived from the managed-host type also counts, so subtypes get the same
            // handling.
            return request.EntityType.IsEqualOrDerivedFrom(_managedHostType);
        }
    }
}
