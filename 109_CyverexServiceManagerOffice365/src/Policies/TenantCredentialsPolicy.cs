/*
 * Validates and re-checks Office 365 connection credentials and the managed tenants they are
 * linked to, as request hooks on create, modify, link, unlink, delete and custom actions. Create
 * and modify hooks reject malformed credentials, then re-validate each affected credential and
 * merge its messages, severity and check time back into the store. After any credential state is
 * written, the tenant's own state is recalculated by reading back every linked credential's state,
 * so credential updates must come first. Custom actions on a credential run an on-demand check,
 * build a consent link, drive a device-code sign-in or test consent.
 */
using Cyverex.ServiceManager.Configuration.Contracts;
using Cyverex.ServiceManager.Configuration.Contracts.Extensions;
using Cyverex.ServiceManager.Configuration.Contracts.Providers;
using Cyverex.ServiceManager.Licensing.Contracts;
using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Office365.Contracts.Extensions;
using Cyverex.ServiceManager.Office365.Contracts.Models;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Exceptions;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using System;
using System.Linq;
using System.Threading.Tasks;
using log4net;
using Microsoft.OData.Edm;
using EnsureThat;
using Microsoft.Extensions.Primitives;
using Cyverex.ServiceManager.Policy.Contracts;

namespace Cyverex.ServiceManager.Office365.Policies
{
    /// <summary>
    /// Policy of update type registered under BuiltinPolicyId.TenantCredentials; its Id is the key
    /// used when it marks itself as a request's handler and when it stores policy data on delete
    /// requests.
    /// </summary>
    internal sealed class TenantCredentialsPolicy : Policy.Contracts.Policy
    {
        /// <summary>
        /// Entity types resolved from the schema once in the constructor; all type tests use
        /// IsEqualOrDerivedFrom against them, so derived tenant or credential types are handled
        /// too.
        /// </summary>
        private readonly IEdmEntityType tenantType;
        private readonly IEdmEntityType credType;
        private readonly IRequestService requestService;
        private readonly IOfficeCredentialsValidator credentialsValidator;
        private readonly IAuthenticationUrl consentUrlBuilder;
        private readonly IDeviceCodeService deviceCodeService;
        private readonly IV1TokenProvider tokenProvider;
        private readonly IConsentService consentService;
        private readonly Configuration.Contracts.ICredentialsAlerts credentialsAlerts;
        private readonly IServiceEndpoints serviceEndpoints;
        private readonly IManagementSystems managementSystems;

        /// <summary>
        /// Only stores collaborators and resolves the two entity types by their schema names; no
        /// service is called here.
        /// </summary>
        public TenantCredentialsPolicy(ILog logger, ISchema schema, IRequestService requestService, IOfficeCredentialsValidator credentialsValidator, IAuthenticationUrl consentUrlBuilder,
            IDeviceCodeService deviceCodeService, IV1TokenProvider tokenProvider, IServiceEndpoints serviceEndpoints, IConsentService consentService, IManagementSystems managementSystems, Configuration.Contracts.ICredentialsAlerts credentialsAlerts) :
            base(logger, PolicyType.Update, BuiltinPolicyId.TenantCredentials)
        {
            this.tenantType = schema.GetEntityType("cyverex.graph.managedTenant");
            this.credType = schema.GetEntityType("cyverex.graph.connectionCredential");
            this.requestService = requestService;
            this.credentialsValidator = credentialsValidator;
            this.consentUrlBuilder = consentUrlBuilder;
            this.deviceCodeService = deviceCodeService;
            this.tokenProvider = tokenProvider;
            this.consentService = consentService;
            this.credentialsAlerts = credentialsAlerts;
            this.serviceEndpoints = serviceEndpoints;
            this.managementSystems = managementSystems;
        }

        /// <summary>
        /// Runs only for credentials whose type is appPassword or appToken; any other entity passes
        /// through untouched.
        /// </summary>
        public override Task PreCreateAsync(CreateRequest request)
        {
            if (IsTenantCredentials(request.EntityType, request.Item))
            {
                bool isTokenCredential = request.Item.IsTokenCredential();
                bool isPasswordCredential = request.Item.IsPasswordCredential();

                // A credential must be exactly one of token or password: both flags false, or both
                // true, is rejected with NotSupportedException.
                if ((!isTokenCredential && !isPasswordCredential) || (isTokenCredential && isPasswordCredential))
                {
                    throw new NotSupportedException();
                }

                // A credential with no object type is also rejected before it is stored.
                if (request.Item.GetObjectType() == null)
                {
                    throw new NotSupportedException();
                }
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// A new tenant re-checks all credentials already linked to it; a new credential is checked
        /// on its own.
        /// </summary>
        public override async Task PostCreateAsync(CreateRequest request)
        {
            if (request.EntityType.IsEqualOrDerivedFrom(tenantType))
            {
                await PostUpdateTenantAsync(request.CreatedEntity);
                // Returning here keeps a tenant from also reaching the credential branch.
                return;
            }

            if (IsTenantCredentials(request.EntityType, request.CreatedEntity))
            {
                await PostUpdateCredentialsAsync(request.CreatedEntity);
            }
        }

        /// <summary>
        /// Runs before the change is stored, and only for appPassword credentials whose name,
        /// password or refresh token is in the payload.
        /// </summary>
        public override async Task PreModifyAsync(ModifyRequest request)
        {
            if (request is UpdateEntityRequest update && request.EntityType.IsEqualOrDerivedFrom(credType))
            {
                if (HasSensitiveCredentialsChanges(update.Item))
                {
                    // Reads the stored credential so its type is known even when the payload does
                    // not carry it.
                    var credentials = await requestService.GetAsync(request.Path.ToString(true));
                    // This local credType holds the credential's stored "type" value and hides the
                    // entity-type field of the same name inside this block.
                    var credType = credentials.Get<credentialType>("type", default);

                    // Token credentials and other types skip the pre-modify grant step.
                    if (credType != credentialType.appPassword)
                    {
                        return;
                    }

                    logger.Info("Pre-modify tenant credentials.");

                    // Merges the incoming changes into the stored copy, so the Azure check below
                    // runs against the values that will be saved.
                    credentials.Merge(update.Item, true);

                    // A null result means the check produced no authenticated Azure user, and no
                    // grants are attempted.
                    var azureUser = await credentialsValidator.CheckAzureAsync(credentials.ToCredential());
                    if (azureUser != null)
                    {
                        // May grant missing and sign-in permissions while the new credentials are
                        // still at hand; see UpdateGrantsAsync.
                        await UpdateGrantsAsync(credentials, azureUser);
                    }
                }
            }
        }

        /// <summary>
        /// Routes each kind of modify request to the matching post-update handler; requests that
        /// match no branch complete with no work.
        /// </summary>
        public override Task PostModifyAsync(ModifyRequest request)
        {
            if (request is UpdateEntityRequest update)
            {
                // A credential is re-checked only when a sensitive field changed, so edits to
                // other fields leave its stored state alone.
                if (IsTenantCredentials(request.EntityType, update.UpdatedEntity))
                {
                    if (HasSensitiveCredentialsChanges(update.Item))
                    {
                        return PostUpdateCredentialsAsync(update.UpdatedEntity);
                    }
                }

                // A tenant is re-checked only when its name or its credentials link changed.
                if (request.EntityType.IsEqualOrDerivedFrom(tenantType))
                {
                    if (HasSensitiveTenantChanges(update.Item))
                    {
                        return PostUpdateTenantAsync(update.UpdatedEntity);
                    }
                }
            }
            else if (request is ModifyLinkRequest)
            {
                var link = request as ModifyLinkRequest;

                // Only links added through the tenant's "credentials" property, matched
                // case-insensitively, trigger a check.
                if (link.LeftEntityType.IsEqualOrDerivedFrom(tenantType) &&
                   link.PropertyName.Equals("credentials", StringComparison.OrdinalIgnoreCase))
                {
                    return PostLinkTenantAsync(link);
                }
            }
            else if (request is DeleteLinkRequest)
            {
                var link = request as DeleteLinkRequest;

                // The same property test applies when a credentials link is removed.
                if (link.LeftEntityType.IsEqualOrDerivedFrom(tenantType) &&
                   link.PropertyName.Equals("credentials", StringComparison.OrdinalIgnoreCase))
                {
                    return PostUnlinkTenantAsync(link);
                }
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Records, before the delete runs, which entities are linked to the one being deleted, and
        /// stores them on the request under this policy's Id.
        /// </summary>
        public override async Task PreDeleteAsync(DeleteRequest request)
        {
            if (request.EntityType.IsEqualOrDerivedFrom(tenantType))
            {
                try
                {
                    // Tenant case: the ids of every linked credential are collected; any failure
                    // is logged as a warning and the delete goes ahead.
                    var policyData = new GraphObject();

                    var credentials = await requestService.SearchAllAsync(
                        new[] { GraphPath.Tenants, request.EntityId, "credentials" },
                        new[] { "id" });

                    policyData.Set("credentials", credentials);

                    request.SetPolicyData(Id, policyData);
                }
                catch (Exception ex)
                {
                    logger.Warn("Failed to handle tenant pre-delete action", ex);
                }
            }
            else if (request.EntityType.IsEqualOrDerivedFrom(credType))
            {
                logger.Info("Pre-delete credentials");

                // A missing credential only logs a warning, and no policy data is stored for the
                // request.
                var credentials = await requestService.GetAsync(new[] { GraphPath.Credentials, request.EntityId });
                if (credentials != null)
                {
                    try
                    {
                        var policyData = new GraphObject();

                        var tenants = await requestService.SearchAllAsync(
                            new[] { GraphPath.Credentials, request.EntityId, "connectedSystems" });

                        policyData.Set("connectedSystems", tenants);

                        request.SetPolicyData(Id, policyData);
                    }
                    catch (Exception ex)
                    {
                        logger.Warn("Failed to handle credential pre-delete action", ex);
                    }
                }
                else
                {
                    logger.WarnFormat("Credentials not found. {0}", request.EntityId);
                }
            }
        }

        /// <summary>
        /// Handles the custom actions on a credential; other entity types and unknown action names
        /// fall through with no effect.
        /// </summary>
        public override async Task PreExecuteAsync(ActionRequest request)
        {
            if (request.EntityType.IsEqualOrDerivedFrom(credType))
            {
                // "grantAccess" is always rejected for credentials.
                if (request.Action == "grantAccess")
                {
                    throw new NotSupportedException();
                }
                else if (request.Action == "check")
                {
                    logger.InfoFormat("Execute action: {0}", "check");

                    // The action path ends with the action segment, so dropping it leaves the
                    // credential's own path, e.g. .../credentials/{id}/check becomes
                    // .../credentials/{id}.
                    var credentials = await requestService.GetAsync(request.Path.RemoveLastSegment().ToString(true), null, null, ExecutionFlow.Internal);
                    if (credentials == null)
                    {
                        var path = request.Path.RemoveLastSegment();
                        logger.WarnFormat("Credentials not found. Path: {0}", path);

                        throw new ObjectNotFoundException(path);
                    }

                    var credentialsId = credentials.GetId();

                    // Local credType is the stored credential type and hides the entity-type field
                    // here.
                    var credType = credentials.Get<credentialType>("type", default);
                    // Only appPassword and appToken credentials are checked; other types return
                    // without the policy taking the request as its handler.
                    if (credType == credentialType.appPassword || credType == credentialType.appToken)
                    {
                        request.SetHandlerId(Id);

                        // The tenant may be null here; the check then yields a critical "no
                        // managed tenant" result rather than an error.
                        var tenant = await GetCredentialsTenantAsync(credentialsId);

                        var checkState = await CheckCredentialRequirementsAsync(credentials, tenant, true);

                        // The credential's state is written before the tenant recalculation below,
                        // because that recalculation reads back every credential's stored state.
                        await UpdateCredentialsStateAsync(credentials.GetId(), checkState, tenant?.GetId());
                        await UpdateCredentialsAlertsAsync(credentials, checkState.Severity);

                        // The caller receives the check messages, not just the severity.
                        request.SetResult(checkState.Messages);

                        // Recalculate tenant state.
                        await CalcAndUpdateTenantStateAsync(tenant?.GetId());

                        // Update connection status after calculated status.
                        await managementSystems.OnUpdateManagementSystem(new ManagedSystemUpdateArgs(tenant?.GetId(), credentials.GetId()));
                    }
                }
                else if (request.Action == "grant")
                {
                    // Builds an admin consent link and returns it as the action result; only
                    // appPassword credentials are accepted.
                    request.SetHandlerId(Id);

                    logger.InfoFormat("Execute action: {0}", "grant");

                    var credentials = await requestService.GetAsync(request.Path.RemoveLastSegment().ToString(true));
                    if (credentials == null)
                    {
                        var path = request.Path.RemoveLastSegment();
                        logger.WarnFormat("Credentials not found. Path: {0}", path);

                        throw new ObjectNotFoundException(path);
                    }

                    var credentialsId = credentials.GetId();
                    var credType = credentials.Get<credentialType>("type", default);

                    if (credType != credentialType.appPassword)
                    {
                        logger.WarnFormat("Grant is not supported for serviceType. {0}", credType);

                        throw new NotSupportedException();
                    }

                    // Fails as not found when the credential has no managed tenant.
                    var tenant = await GetRequiredCredentialsTenantAsync(credentialsId, request);

                    string appUrl = null;

                    // With no parameters appUrl stays null; when parameters are present, "appUrl"
                    // must be a non-null string or EnsureArg throws.
                    if (request.Parameters != null)
                    {
                        request.Parameters.TryGetValue("appUrl", out object appUrlValue);
                        appUrl = appUrlValue as string;

                        EnsureArg.IsNotNull(appUrl);
                    }

                    // NOTE: Do not check connection because we can have tenants with no credentials.
                    // If tenant has credentials then credentials update/modify policy will check the connection.

                    var url = await GetConsentUrlAsync(credentials, tenant.GetId(), appUrl);

                    // The result is a webLink whose title is the credential's name.
                    request.SetResult(url);
                }
                else if (request.Action == "requestDeviceCode")
                {
                    // Starts a device-code sign-in for appPassword or appToken credentials and
                    // returns what the device-code service reports.
                    request.SetHandlerId(Id);

                    logger.InfoFormat("Execute action: {0}", "requestDeviceCode");

                    var credentials = await requestService.GetAsync(request.Path.RemoveLastSegment().ToString(true));
                    if (credentials == null)
                    {
                        var path = request.Path.RemoveLastSegment();
                        logger.WarnFormat("Credentials not found. Path: {0}", path);

                        throw new ObjectNotFoundException(path);
                    }

                    var credentialsId = credentials.GetId();
                    var credType = credentials.Get<credentialType>("type", default);

                    if (credType != credentialType.appPassword && credType != credentialType.appToken)
                    {
                        logger.WarnFormat("RequestDeviceCode is not supported for serviceType. {0}", credType);

                        throw new NotSupportedException();
                    }

                    var tenant = await GetRequiredCredentialsTenantAsync(credentialsId, request);

                    // The endpoint is chosen from the credential type, so the two accepted types
                    // may sign in against different endpoints.
                    var endpoint = serviceEndpoints.GetEndpointByCredential(credType);

                    // NOTE: Do not check connection because we can have tenants with no credentials.
                    // If tenant has credentials then credentials update/modify policy will check the connection.

                    request.SetResult(await deviceCodeService.BeginRequest(endpoint, credentials.GetName(), tenant.GetName()));
                }
                else if (request.Action == "pollDeviceCode")
                {
                    // Completes a device-code sign-in started by "requestDeviceCode", using the
                    // device code and scope the caller sends back.
                    request.SetHandlerId(Id);

                    logger.InfoFormat("Execute action: {0}", "pollDeviceCode");

                    // Here the credential path is passed wrapped in a one-element array, unlike
                    // the string path used by the other actions.
                    var credentials = await requestService.GetAsync(new[] { request.Path.RemoveLastSegment().ToString(true) });
                    if (credentials == null)
                    {
                        var path = request.Path.RemoveLastSegment();
                        logger.WarnFormat("Credentials not found. Path: {0}", path);

                        throw new ObjectNotFoundException(path);
                    }

                    var credentialsId = credentials.GetId();
                    var credType = credentials.Get<credentialType>("type", default);

                    if (credType != credentialType.appPassword && credType != credentialType.appToken)
                    {
                        logger.WarnFormat("PollDeviceCode is not supported for serviceType. {0}", credType);

                        throw new NotSupportedException();
                    }

                    var tenant = await GetRequiredCredentialsTenantAsync(credentialsId, request);

                    // Parameters are required for polling, unlike for "grant".
                    EnsureArg.IsNotNull(request.Parameters);

                    request.Parameters.TryGetValue("deviceCode", out object deviceCodeValue);
                    request.Parameters.TryGetValue("scope", out object scopeValue);

                    // A missing or non-string "deviceCode" or "scope" becomes null and is passed
                    // to Poll as null.
                    var deviceCode = deviceCodeValue as string;
                    var scope = scopeValue as string;

                    var endpoint = serviceEndpoints.GetEndpointByCredential(credType);

                    // NOTE: Do not check connection because we can have tenants with no credentials.
                    // If tenant has credentials then credentials update/modify policy will check the connection.

                    request.SetResult(await deviceCodeService.Poll(credentials.GetName(), tenant.GetName(), deviceCode, endpoint.ClientId, scope));
                }
                else if (request.Action == "checkConsent")
                {
                    // Reports the consent state for appPassword credentials without changing any
                    // stored state.
                    request.SetHandlerId(Id);

                    logger.InfoFormat("Execute action: {0}", "checkConsent");

                    var credentials = await requestService.GetAsync(request.Path.RemoveLastSegment().ToString(true));
                    if (credentials == null)
                    {
                        var path = request.Path.RemoveLastSegment();
                        logger.WarnFormat("Credentials not found. Path: {0}", path);

                        throw new ObjectNotFoundException(path);
                    }

                    var credentialsId = credentials.GetId();
                    var credType = credentials.Get<credentialType>("type", default);

                    if (credType != credentialType.appPassword)
                    {
                        logger.WarnFormat("PollDeviceCode is not supported for serviceType. {0}", credType);

                        throw new NotSupportedException();
                    }

                    var tenant = await GetRequiredCredentialsTenantAsync(credentialsId, request);

                    // Result is a consentState value computed by ExecuteCheckAsync.
                    request.SetResult(await ExecuteCheckAsync(credentials, tenant.GetId()));
                }
            }
        }

        #region Update Events

        /// <summary>
        /// Full re-check of a single credential after create or a sensitive modify, and updates of
        /// its tenant and alerts.
        /// </summary>
        private async Task PostUpdateCredentialsAsync(GraphObject credentials)
        {
            var credentialsId = credentials.GetId();
            logger.InfoFormat("Post update credentials: {0}", credentialsId);

            // Picks the first connected system whose object type is a managed tenant; null when
            // there is none.
            var tenant = await GetCredentialsTenantAsync(credentialsId);

            var checkState = await CheckCredentialRequirementsAsync(credentials, tenant, true);
            
            await UpdateCredentialsStateAsync(credentials.GetId(), checkState, tenant?.GetId());
            // Without a tenant there is no tenant state to recalculate, while the credential
            // itself is still marked with the critical result.
            if (tenant != null)
            {
                await CalcAndUpdateTenantStateAsync(tenant.GetId());
            }

            await UpdateCredentialsAlertsAsync(credentials, checkState.Severity);

            // Mirrors the stored values onto the in-memory entity, so the entity carried by the
            // request shows the new state.
            credentials.Set("messages", checkState.Messages, true);
            credentials.Set("state", checkState.Severity, true);       
            credentials.Set("lastChecked", checkState.LastChecked, true);
        }

        /// <summary>
        /// Re-checks every credential linked to the tenant against the tenant object from the
        /// request, so the new name or disabled flag is what the check uses.
        /// </summary>
        private async Task PostUpdateTenantAsync(GraphObject tenant)
        {
            logger.InfoFormat("Post update tenant: {0}", tenant.GetName());

            var tenantId = tenant.GetId();
            // Credentials are read through the internal execution flow, as in the other internal
            // lookups here.
            var credentials = await requestService.SearchAllAsync(GraphPath.Build(GraphPath.Tenants, tenantId, "credentials"), null, null, ExecutionFlow.Internal);

            foreach (var credential in credentials)
            {
                // Each credential is checked and stored in turn; a failure thrown here stops the
                // loop before the remaining credentials and the tenant state are updated.
                var checkState = await CheckCredentialRequirementsAsync(credential, tenant, true);

                await UpdateCredentialsStateAsync(credential.GetId(), checkState, tenantId);
                await UpdateCredentialsAlertsAsync(credential, checkState.Severity);
            }

            // Recomputed after the loop so that it sees every new credential state; the result is
            // also set on the in-memory tenant.
            var tenantSeverity = await CalcAndUpdateTenantStateAsync(tenantId);
            tenant.Set("state", tenantSeverity);
        }

        /// <summary>
        /// A credential newly linked to a tenant is checked against that tenant, using only its
        /// name and id.
        /// </summary>
        private async Task PostLinkTenantAsync(ModifyLinkRequest request)
        {
            logger.Info("Post link tenant");

            var tenant = await requestService.GetAsync(GraphPath.Build(GraphPath.Tenants, request.LeftId), new[] { "name", "id" });
            var credentials = await requestService.GetAsync(request.LinkPath.ToString(true), null, null, ExecutionFlow.Internal);

            // A link whose target cannot be read only logs a warning; no state is written.
            if (credentials == null)
            {
                logger.WarnFormat("Credentials not found. {0}", request.LinkPath.ToString(true));
                return;
            }

            var checkState = await CheckCredentialRequirementsAsync(credentials, tenant, true);

            await UpdateCredentialsStateAsync(credentials.GetId(), checkState, tenant?.GetId());
            await UpdateCredentialsAlertsAsync(credentials, checkState.Severity);

            // The tenant state is recalculated once the new credential state has been stored.
            await CalcAndUpdateTenantStateAsync(tenant.GetId());
        }

        /// <summary>
        /// A credential unlinked from a tenant is reset to success with no messages, and the tenant
        /// state is recalculated without it.
        /// </summary>
        private async Task PostUnlinkTenantAsync(DeleteLinkRequest request)
        {
            logger.Info("Post unlink tenant");

            var tenant = await requestService.GetAsync(GraphPath.Build(GraphPath.Tenants, request.LeftId), new[] { "name", "id" });
            var credentials = await requestService.GetAsync(request.LinkPath.ToString(true), null, null, ExecutionFlow.Internal);

            // Success with an empty message list, stamped with the current UTC time.
            var checkState = new CheckResult(severity.success);

            await UpdateCredentialsStateAsync(credentials.GetId(), checkState, tenant.GetId());
            await UpdateCredentialsAlertsAsync(credentials, checkState.Severity);

            await CalcAndUpdateTenantStateAsync(tenant.GetId());
        }

        #endregion

        #region Utilities

        /// <summary>
        /// Returns one of three outcomes: no tenant gives critical, a disabled tenant gives
        /// warning, otherwise the full validator result.
        /// </summary>
        private async Task<CheckResult> CheckCredentialRequirementsAsync(GraphObject credentials, GraphObject tenant, bool checkConsent)
        {
            CheckResult checkResult;

            // Check 1 - Is credentials assigned to a PM?

            if (tenant == null)
            {
                // A single message timestamped now; the CheckResult takes its severity and time
                // from this message.
                checkResult = new CheckResult(new messageItem
                {
                    dateTime = DateTime.UtcNow,
                    message = Messages.Creds_NoManagedTenantAssigned,
                    severity = severity.critical
                });
            }
            else
            {
                // A disabled tenant short-circuits: the validator is not called, and the warning
                // names the tenant.
                if (tenant.IsDisabled())
                {
                    checkResult = new CheckResult(new messageItem
                    {
                        dateTime = DateTime.UtcNow,
                        message = string.Format(Messages.Creds_ManagedsystemDisabled, tenant.GetName()),
                        severity = severity.warning
                    });
                }
                else
                {
                    // Check 2 - Full validation.
                    var credValidationResult = await credentialsValidator.ValidateAsync(credentials.ToCredential(), tenant.GetName(), checkConsent);

                    // Severity is consolidated from all validator messages; see the CheckResult
                    // constructor.
                    checkResult = new CheckResult(credValidationResult);
                }
            }

            return checkResult;
        }

        /// <summary>
        /// Consolidates the stored "state" of every credential linked to the tenant, merges it into
        /// the tenant's "state" and returns it.
        /// </summary>
        private async Task<severity> CalcAndUpdateTenantStateAsync(string tenantId)
        {
            // A null tenant id, e.g. from a credential with no tenant, logs a warning and returns
            // success without writing anything.
            if (tenantId == null)
            {
                logger.Warn("Tenant id is null.");
                return severity.success;
            }

            var credentials = await requestService.SearchAllAsync(GraphPath.Build(GraphPath.Tenants, tenantId, "credentials"), null, null, ExecutionFlow.Internal);
            // An empty list is only logged; consolidation still runs and its result is written.
            if (credentials == null || credentials.Count == 0)
            {
                logger.WarnFormat("Credentials not found for tenant. {0}", tenantId);
            }

            // A missing "state" on a credential reads as the default severity.
            var tenantSeverity = credentials == null ? severity.success : credentials.Select(c => c.Get<severity>("state", default)).ConsolidateSeverity();
            logger.InfoFormat("Consolidated severity: {0} tenant: {1}", tenantSeverity, tenantId);

            // Only "state" is sent, so with the merge flag the tenant's other properties are left
            // as they are.
            var mergeTenant = new GraphObject();
            mergeTenant.Set("state", tenantSeverity);

            // NOTE: UpdateAsync is called with 'true' to do a merge, otherwise a replace operation is assumed.
            await requestService.UpdateAsync(GraphPath.Build(GraphPath.Tenants, tenantId), mergeTenant, true);

            return tenantSeverity;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// True only for entities of the credential type, or derived from it, whose "type" is
        /// appPassword or appToken; a null object reads as the default type.
        /// </summary>
        private bool IsTenantCredentials(IEdmEntityType entityType, GraphObject credentials)
        {
            // This test uses the entity-type field; the local declared below holds the stored
            // "type" value instead.
            if (entityType.IsEqualOrDerivedFrom(credType))
            {
                var credType = credentials?.Get<credentialType>("type", default) ?? default;
                return credType == credentialType.appPassword || credType == credentialType.appToken;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Reads only id, name and disabled for each connected system, which is enough for the
        /// checks that take the tenant.
        /// </summary>
        private async Task<GraphObject> GetCredentialsTenantAsync(string credentialsId)
        {
            var tenants = await requestService.SearchAllAsync(
                GraphPath.Build(GraphPath.Credentials, credentialsId, "connectedSystems"),
                new[] { "id", "name", "disabled" }, null, ExecutionFlow.Internal);

            // The warning is logged only when nothing is connected; connected systems that are not
            // tenants return null without a warning.
            if (tenants == null || tenants.Count == 0)
            {
                logger.WarnFormat("Credentials is not associated to any managed system. {0}", credentialsId);
            }

            // Object type is compared case-insensitively against the managed tenant type name.
            return tenants?.FirstOrDefault(c => StringComparer.OrdinalIgnoreCase.Equals("cyverex.graph.managedTenant", c.GetObjectType()));
        }

        /// <summary>
        /// As GetCredentialsTenantAsync, but for actions that need the tenant: when none is
        /// assigned, the action fails as not found on the credentials path.
        /// </summary>
        private async Task<GraphObject> GetRequiredCredentialsTenantAsync(string credentialsId, ActionRequest request)
        {
            var tenant = await GetCredentialsTenantAsync(credentialsId);
            if (tenant == null)
            {
                var path = request.Path.RemoveLastSegment();
                logger.WarnFormat("Tenant not found. Path: {0}", path);

                throw new ObjectNotFoundException(path);
            }

            return tenant;
        }

        /// <summary>
        /// Writes messages, state and lastChecked from one CheckResult as a merge, leaving the
        /// credential's other fields unchanged.
        /// </summary>
        private async Task UpdateCredentialsStateAsync(string credentialsId, CheckResult state, string tenantId)
        {
            var stateUpdate = new GraphObject();
            stateUpdate.Set("messages", state.Messages, true);
            stateUpdate.Set("state", state.Severity, true);
            stateUpdate.Set("lastChecked", state.LastChecked, true);

            // NOTE: UpdateAsync is called with 'true' to do a merge, otherwise a replace operation is assumed.
            await requestService.UpdateAsync(GraphPath.Build(GraphPath.Credentials, credentialsId), stateUpdate, true);
        }

        /// <summary>
        /// Builds a consent URL from the tenant's name, the credential's "name" as admin, the
        /// caller's return URL and the minimum permission set.
        /// </summary>
        private async Task<webLink> GetConsentUrlAsync(GraphObject credentials, string tenantId, string url)
        {
            var tenant = await requestService.GetAsync(GraphPath.Build(GraphPath.Tenants, tenantId), new[] { "id", "name", "credentials" }, null, ExecutionFlow.Internal);
            var permissions = await consentService.GetMinimumPermissionsAsync();

            var adminName = credentials.Get<string>("name");

            // A null credential name gives an empty title, while the null is still passed to the
            // URL builder.
            return new webLink
            {
                url = consentUrlBuilder.GetConsentUrl(tenant.GetName(), adminName, url, permissions),
                title = adminName ?? string.Empty
            };
        }

        /// <summary>
        /// Applies only when the authenticated user is a global admin; anyone else gets no change.
        /// </summary>
        private async Task UpdateGrantsAsync(GraphObject credentials, AuthenticatedAzureUser azureUzer)
        {
            if (azureUzer.IsGlobalAdmin())
            {
                // Missing permissions are granted first, then sign-in permissions, both with the
                // same user token.
                var grantedPermissions = await consentService.GrantMissingPermissionsAsync(azureUzer.Token);
                await consentService.GrantSigninPermissionsAsync(azureUzer.Token);

                // Granted permissions are verified only when the grant reported at least one; the
                // tenant id is taken from the token.
                if (grantedPermissions?.Any() == true)
                {
                    await credentialsValidator.CheckPermissionsAsync(credentials, azureUzer.Token.TenantId(), grantedPermissions, 3, 20);
                }
            }
        }

        /// <summary>
        /// Maps a credential to a consent state by getting a token and asking the consent service
        /// about it.
        /// </summary>
        private async Task<consentState> ExecuteCheckAsync(GraphObject credentials, string tenantId)
        {
            // TryGetAsync is used so that a missing tenant can be reported as not found under
            // "managedTenants" with its id.
            var tenant = await requestService.TryGetAsync(GraphPath.Build(GraphPath.Tenants, tenantId), new[] { "id", "name", "credentials" }, null, ExecutionFlow.Internal, true);
            if (tenant == null)
            {
                logger.Warn("Tenant not found. Tenant: " + tenantId);

                throw new ObjectNotFoundException("managedTenants", tenantId);
            }

            AuthToken token = null;
            try
            {
                GraphEndpoint endpoint;

                // Token credentials refresh their stored refresh token against the application
                // endpoint; password credentials sign in with the stored password against the
                // "MsGraph" service endpoint.
                if (credentials.IsTokenCredential())
                {
                    endpoint = serviceEndpoints.GetApplicationEndpoint();
                    token = await tokenProvider.RefreshTokenAsync(credentials.GetName(), credentials.Get<string>("refreshToken"), tenant.GetName(), endpoint.ClientId, endpoint.Resource);
                }
                else
                {
                    endpoint = serviceEndpoints.GetServiceEndpoint("MsGraph");
                    token = await tokenProvider.PasswordAsync(credentials.GetName(), credentials.Get<string>("password"), tenant.GetName(), endpoint.ClientId, endpoint.Resource);
                }
            }
            catch (Exception ex)
            {
                // Token errors are logged, not thrown: a consent error maps to notGranted, and any
                // other error leaves the token null.
                logger.Warn("Unable to retrieve office token", ex);

                if (ex is Contracts.Exceptions.ConsentNotGrantedException)
                {
                    return consentState.notGranted;
                }
            }

            // A null token, whether from a failed call or from a provider that returned none, is
            // reported as invalidCredentials.
            if (token == null)
            {
                return consentState.invalidCredentials;
            }

            var result = await consentService.CheckConsentAsync(token);
            return result.State;
        }

        /// <summary>
        /// Tests only whether these fields are present in the update payload, not whether their
        /// values differ from the stored ones.
        /// </summary>
        private static bool HasSensitiveCredentialsChanges(GraphObject credentials)
        {
            return credentials.IsValueSet("name") || credentials.IsValueSet("password") || credentials.IsValueSet("refreshToken");
        }

        /// <summary>
        /// A tenant name change matters because credentials are validated against the tenant name.
        /// </summary>
        private static bool HasSensitiveTenantChanges(GraphObject tenant)
        {
            return tenant.IsValueSet("name") || tenant.IsValueSet("credentials");
        }

        /// <summary>
        /// Passes the severity of the latest check to the alerts service, along with the credential
        /// it belongs to.
        /// </summary>
        private Task UpdateCredentialsAlertsAsync(GraphObject credentials, severity severity)
        {
            return credentialsAlerts.UpdateAlertAsync(credentials, severity);
        }

        #endregion

        #region Misc.

        /// <summary>
        /// Immutable result of one credential check: messages, consolidated severity, check time
        /// and any authenticated users.
        /// </summary>
        internal class CheckResult
        {
            internal CheckResult(messageItem message)
            {
                // A null message gives success with no messages at the current time; otherwise the
                // message's own time and severity are used.
                LastChecked = message == null ? DateTime.UtcNow : message.dateTime;
                Messages = message == null ? Array.Empty<messageItem>() : new messageItem[] { message };
                Severity = message == null ? severity.success : message.severity;
            }

            /// <summary>
            /// Used where no validation runs, as on unlink, to set a given severity with no
            /// messages.
            /// </summary>
            internal CheckResult(severity severity)
            {
                LastChecked = DateTime.UtcNow;
                Messages = Array.Empty<messageItem>();
                Severity = severity;
            }

            internal CheckResult(CredentialsValidationResult credValidationResult)
            {
                LastChecked = DateTime.UtcNow;
                Messages = credValidationResult?.Messages;
                // Severity is consolidated from the validator's messages rather than copied from
                // the result.
                Severity = Messages.ConsolidateSeverity();
                AzureUser = credValidationResult.AzureUser;
                ExoUser = credValidationResult.ExoUser;
            }

            internal messageItem[] Messages { get; }
  
            internal DateTime LastChecked { get; }

            internal severity Severity { get; }

            internal AuthenticatedAzureUser AzureUser { get; }
    
            internal AuthenticatedExoUser ExoUser { get; }
        }

        #endregion
    }
}
