/*
 * Wraps the Azure Resource Manager REST API for one tenant: reading, creating, updating and
 * deleting role assignments, reading role definitions, and elevating the caller's access. Every
 * request runs inside the injected retry policy. Each attempt asks the acquireToken delegate for a
 * bearer token and builds its URL from the management endpoint plus an api-version query. Failures
 * of every call except elevation go through HandleErrorAsync. It turns Flurl errors into
 * AzureException via TranslateErrorAsync. On a Forbidden result for a global admin, it calls
 * ElevateAccessAsync and hands back a RetryException in place of the original error.
 */
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Office365.Contracts.Exceptions;
using Cyverex.ServiceManager.Office365.Contracts.Extensions;
using Cyverex.ServiceManager.Office365.Contracts.Models;
using Flurl;
using Flurl.Http;
using log4net;
using Polly;
using System;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Office365.Azure
{
    public class AzureClient : IAzureClient
    {
        private const string endpoint = "https://management.azure.com";
        private const string assignmentsApiVersion = "2020-04-01-preview";
        private const string rolesApiVersion = "2018-07-01";
        private const string elevateVersion = "2017-05-01";
        private readonly ILog logger;
        private readonly string tenantId;
        /// <summary>
        /// Wraps every request below; ElevateAccessAsync can start its own execution of this policy
        /// while another is in progress, because HandleErrorAsync calls it from inside a failing
        /// attempt.
        /// </summary>
        private readonly IAsyncPolicy retryPolicy;
        private readonly IAzureAuthChecker authService;
        /// <summary>
        /// Called on every attempt and again by HandleErrorAsync for the admin check, so whether
        /// tokens are reused or fetched anew is up to the supplied delegate.
        /// </summary>
        private readonly Func<Task<AuthToken>> acquireToken;

        public AzureClient(string tenantId, IAsyncPolicy retryPolicy, IAzureAuthChecker authService, Func<Task<AuthToken>> acquireToken, ILog logger)
        {
            this.tenantId = tenantId;
            this.logger = logger;
            this.authService = authService;
            this.acquireToken = acquireToken;
            this.retryPolicy = retryPolicy;
        }

        #region IAzureService Implementation
        public async Task ElevateAccessAsync()
        {
            var url = Url.Combine(endpoint, "providers/Microsoft.Authorization/elevateAccess?" + GetVersion(elevateVersion));
            await retryPolicy.ExecuteAsync(async () =>
            {
                try
                {
                    logger.Warn($"Elevating AzRM access for tenant: {tenantId}");
                    var token = await GetAccessTokenAsync();

                    // Posts an empty body; the JSON reply is read but its content is not used.
                    await url
                        .WithOAuthBearerToken(token)
                        .PostAsync(null)
                        .ReceiveJson();
                }
                catch (System.Exception ex)
                {
                    // Uses TranslateErrorAsync rather than HandleErrorAsync, so a Forbidden from
                    // elevation itself is logged and rethrown instead of triggering another
                    // elevation.
                    var translated = await TranslateErrorAsync(ex);
                    logger.Warn($"Elevation failed: {translated.Message}");
                    throw translated;
                }
            });
        }

        public Task<AzureRoleAssignment[]> GetRootRoleAssignmentsAsync()
        {
            var url = Url.Combine(endpoint, $"providers/Microsoft.Authorization/roleAssignments?$filter=atScope()&" + GetVersion(assignmentsApiVersion));
            return GetRoleAssignmentsAsync(url);
        }

        public Task<AzureRoleAssignment[]> GetPrincipalRoleAssignmentsAsync(string id)
        {
            // Single quotes in the id are doubled to keep the filter's string literal intact, e.g.
            // a'b becomes a''b; a null id yields principalId eq ''.
            var url = Url.Combine(endpoint, $"providers/Microsoft.Authorization/roleAssignments?$filter=principalId eq '{id?.Replace("'", "''")}'&" + GetVersion(assignmentsApiVersion));
            return GetRoleAssignmentsAsync(url);
        }

        public Task<AzureRoleAssignment[]> GetGroupRoleAssignmentsAsync(string msgmtGroupId)
        {
            // A null group id falls back to the tenant id inside GetMgmtGroupUrl.
            var mgmtGroupUrl = GetMgmtGroupUrl(msgmtGroupId);
            var url = Url.Combine(mgmtGroupUrl, $"providers/Microsoft.Authorization/roleAssignments?$filter=atScope()&" + GetVersion(assignmentsApiVersion));
            return GetRoleAssignmentsAsync(url);
        }

        public async Task<AzureRoleAssignment> GetRoleAssignmentAsync(string assignmentId)
        {
            return await retryPolicy.ExecuteAsync(async () =>
            {
                try
                {
                    // assignmentId is used as a resource path under the endpoint, with the
                    // api-version query appended after it.
                    var url = Url.Combine(endpoint, assignmentId, $"?" + GetVersion(assignmentsApiVersion));
                    var token = await GetAccessTokenAsync();

                    return await url
                        .WithOAuthBearerToken(token)
                        .GetJsonAsync<AzureRoleAssignment>();
                }
                catch (System.Exception ex)
                {
                    throw await HandleErrorAsync(ex);
                }
            });
        }

        public Task<AzureRoleDefinition> GetRoleDefinitionByIdAsync(string id)
        {
            // A bare GUID is expanded into a tenant-level role definition path; any other value is
            // taken as the full path and passed on unchanged.
            var path = System.Guid.TryParse(id, out System.Guid _) ? $"/providers/Microsoft.Authorization/roleDefinitions/{id}" : id;
            return GetRoleDefinitionAsync(path);
        }

        public async Task<AzureRoleDefinition> GetRoleDefinitionAsync(string path)
        {
            return await retryPolicy.ExecuteAsync(async () =>
            {
                try
                {
                    var url = Url.Combine(endpoint, path, $"?" + GetVersion(rolesApiVersion));
                    var token = await GetAccessTokenAsync();

                    return await url
                        .WithOAuthBearerToken(token)
                        .GetJsonAsync<AzureRoleDefinition>();
                }
                catch (System.Exception ex)
                {
                    throw await HandleErrorAsync(ex);
                }
            });
        }

        public async Task<AzureRoleDefinition> GetRoleDefinitionByNameAsync(string name)
        {
            return await retryPolicy.ExecuteAsync(async () =>
            {
                try
                {
                    // Same quote doubling as the principal filter; the plus signs stand for spaces
                    // in the filter expression.
                    var url = Url.Combine(endpoint, $"providers/Microsoft.Authorization/roleDefinitions?$filter=roleName+eq+'{name?.Replace("'", "''")}'&" + GetVersion(rolesApiVersion));
                    var token = await GetAccessTokenAsync();

                    var response = await url
                        .WithOAuthBearerToken(token)
                        .GetJsonAsync<AzureSearchResponse<AzureRoleDefinition>>();

                    // Returns the first matching definition, or null when nothing matches or the
                    // response has no value list.
                    return response?.value?.FirstOrDefault();
                }
                catch (System.Exception ex)
                {
                    throw await HandleErrorAsync(ex);
                }
            });
        }

        public async Task<AzureRoleDefinition[]> GetRoleDefinitionsAsync()
        {
            return await retryPolicy.ExecuteAsync(async () =>
            {
                try
                {
                    var url = Url.Combine(endpoint, $"providers/Microsoft.Authorization/roleDefinitions?" + GetVersion(rolesApiVersion));
                    var token = await GetAccessTokenAsync();

                    var response = await url
                        .WithOAuthBearerToken(token)
                        .GetJsonAsync<AzureSearchResponse<AzureRoleDefinition>>();

                    // May be null when the response carries no value list.
                    return response?.value;
                }
                catch (System.Exception ex)
                {
                    throw await HandleErrorAsync(ex);
                }
            });
        }

        public async Task DeleteRoleAssignmentsAsync(string assignmentId)
        {
            await retryPolicy.ExecuteAsync(async () =>
            {
                try
                {
                    var url = Url.Combine(endpoint, assignmentId, $"?" + GetVersion(assignmentsApiVersion));
                    var token = await GetAccessTokenAsync();

                    // The delete response is only passed back to the policy; this method returns
                    // nothing to its caller.
                    return await url
                        .WithOAuthBearerToken(token)
                        .DeleteAsync();
                }
                catch (System.Exception ex)
                {
                    throw await HandleErrorAsync(ex);
                }
            });
        }

        public Task<AzureRoleAssignment> CreateRoleAssignmentsAsync(AzureRoleAssignment roleAssignment)
        {
            // The new id keeps every segment of the given id except the last and replaces that
            // with a new GUID, e.g.
            // /subscriptions/s/providers/Microsoft.Authorization/roleAssignments/a becomes
            // .../roleAssignments/{new GUID}. The empty first segment from Split restores the
            // leading slash on Join. An id with no slash gives just "/" plus the GUID.
            var originalId = roleAssignment.id.Split("/");
            var subscription = string.Join("/", originalId.Take(originalId.Length - 1));
            return PutRoleAssignmentsAsync(roleAssignment, subscription + "/" + System.Guid.NewGuid().ToString());
        }

        public Task<AzureRoleAssignment> UpdateRoleAssignmentsAsync(AzureRoleAssignment roleAssignment)
        {
            // Puts to the existing id, so the assignment at that id is replaced with the given
            // body.
            return PutRoleAssignmentsAsync(roleAssignment, roleAssignment.id);
        }
        #endregion IAzureService Implementation
        private async Task<AzureRoleAssignment> PutRoleAssignmentsAsync(AzureRoleAssignment roleAssignment, string id)
        {
            return await retryPolicy.ExecuteAsync(async () =>
            {
                try
                {
                    // The same body is sent whether creating or updating; only the target id
                    // differs.
                    var url = Url.Combine(endpoint, id, $"?" + GetVersion(assignmentsApiVersion));
                    var token = await GetAccessTokenAsync();

                    return await url
                        .WithOAuthBearerToken(token)
                        .PutJsonAsync(roleAssignment)
                        .ReceiveJson<AzureRoleAssignment>();
                }
                catch (System.Exception ex)
                {
                    throw await HandleErrorAsync(ex);
                }
            });
        }
        private async Task<AzureRoleAssignment[]> GetRoleAssignmentsAsync(string url)
        {
            return await retryPolicy.ExecuteAsync(async () =>
            {
                try
                {
                    var token = await GetAccessTokenAsync();

                    var response = await url
                        .WithOAuthBearerToken(token)
                        .GetJsonAsync<AzureSearchResponse<AzureRoleAssignment>>();

                    return response.value;
                }
                catch (System.Exception ex)
                {
                    throw await HandleErrorAsync(ex);
                }
            });
        }

        private string GetMgmtGroupUrl(string groupId)
        {
            // Url.Combine joins the segments with single slashes; a null groupId puts the tenant
            // id in the group's place.
            return Url.Combine(endpoint, "providers/Microsoft.Management/managementGroups", groupId ?? tenantId);
        }

        private string GetVersion(string version)
        {
            return "api-version=" + version;
        }

        /// <summary>
        /// CallerMemberName supplies the enclosing method's name for the log line, which for the
        /// lambdas here is the method that contains them.
        /// </summary>
        private async Task<System.Exception> HandleErrorAsync(System.Exception ex, [CallerMemberName] string name = null)
        {
            var translated = await TranslateErrorAsync(ex);
            logger.Warn($"{name} failed: {translated.Message}");

            // Only a Forbidden status leads to the elevation path; every other error is returned
            // as translated.
            if (translated is StatusCodeException statusEx && statusEx.StatusCode == HttpStatusCode.Forbidden)
            {
                // The token is fetched here only to identify the signed-in user; if that user is
                // not a global admin, elevation is skipped and the translated error is returned.
                var token = await acquireToken();
                var authUser = await authService.GetAuthenticatedUserAsync(token);
                if (!authUser.IsGlobalAdmin())
                {
                    logger.Warn($"User {token.Upn()} cannot elevate itself as an Azure admin");
                    return translated;
                }
                // After elevation the error is replaced by a RetryException with the same message,
                // which the caller throws from inside its retry policy.
                await ElevateAccessAsync();
                return new RetryException(translated.Message);
            }
            return translated;
        }

        private async Task<string> GetAccessTokenAsync()
        {
            var authToken = await acquireToken();
            return authToken.AccessToken;
        }

        private async Task<System.Exception> TranslateErrorAsync(System.Exception ex)
        {
            var flurlEx = ex as FlurlHttpException;
            // Exceptions that are not Flurl HTTP errors are returned unchanged.
            if (flurlEx == null) return ex;

            // When the exception has no status code, for example because no response arrived, 400
            // is assumed.
            var statusCode = (int?)flurlEx.GetStatusCode() ?? 400;
            var response = await flurlEx.GetErrorDetailsAsync<AzureResponse>();
            // If the body parses as an Azure error with a message, that message and its code go
            // into the AzureException; otherwise only the status and the inner exception are kept.
            if (response?.error?.message != null)
            {
                return new AzureException((HttpStatusCode)statusCode, response?.error?.message, response?.error?.code, ex);
            }

            return new AzureException((HttpStatusCode)statusCode, ex);

        }
    }
}
