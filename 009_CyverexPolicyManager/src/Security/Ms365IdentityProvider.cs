/*
 * Builds Ms365Identity objects in one of two ways: from an already authenticated ClaimsPrincipal,
 * or by looking a user up live through PowerShell. The lookup opens a one-runspace pool, imports
 * MSOnline, signs in with the stored credential and reads an application id from a service
 * principal. It then imports a module from a DLL in the application base directory and connects
 * with the credential, tenant and that id. It fetches one user by an anchor attribute, maps the
 * user's properties to urn:ms365 string claims and appends transitive group memberships. Every
 * step shares one PowerShell instance, so each step clears commands and errors before running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Language;
using System.Management.Automation.Runspaces;
using System.Security.Claims;
using System.Threading.Tasks;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Security;

namespace Cyverex.PolicyManager.Security
{
    using Resource = Cyverex.Graph.PowerShell.Model.Resource;
    internal sealed class Ms365IdentityProvider
    {
        /// <summary>
        /// Credential, tenant and environment are fixed at construction and reused for both
        /// sign-ins. A blank environment leaves the environment parameter off both connect calls.
        /// </summary>
        private readonly PSCredential ms365Credentials;
        private readonly string tenantId;
        private readonly string azureEnvironment;

        internal Ms365IdentityProvider(PSCredential ms365Credentials, string tenantId, string azureEnvironment)
        {
            this.ms365Credentials = ms365Credentials;
            this.tenantId = tenantId;
            this.azureEnvironment = azureEnvironment;
        }

        internal async Task<Ms365Identity> ResolveIdentityAsync(string ms365Anchor, string anchorValue)
        {
            // A blank anchor or value returns null after a trace instead of throwing. The lookup
            // also returns null when no user is found, so callers must treat null as not resolved.
            if (string.IsNullOrWhiteSpace(ms365Anchor))
            {
                PolicyManagerWindowsService.GetLog().Trace($"ResolveIdentityAsync: ms365Anchor empty.");
                return null;
            }

            if (string.IsNullOrWhiteSpace(anchorValue))
            {
                PolicyManagerWindowsService.GetLog().Trace($"ResolveIdentityAsync: anchorValue empty.");
                return null;
            }

            PolicyManagerWindowsService.GetLog().Trace($"ResolveIdentityAsync: winAnchor: '{ms365Anchor ?? ""}' anchorValue: '{anchorValue ?? ""}'.");

            return await GetMs365IdentityAsync(
                    ms365Anchor,
                    anchorValue
                ).ConfigureAwait(false);
        }

        internal static Ms365Identity GetMs365IdentityFromClaimsPrincipal(ClaimsPrincipal claimsPrincipal)
        {
            if (claimsPrincipal == null)
                throw new ArgumentNullException(nameof(claimsPrincipal));

            // Only the first claim of each type is read and blank values are skipped, so the
            // identity holds between zero and three claims. The object identifier lands in
            // urn:ms365:altid, not in the urn:ms365:id that the PowerShell lookup emits.
            var ms365Claims = new List<Claim>();

            Claim upnClaim = claimsPrincipal.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/upn");
            if (!string.IsNullOrWhiteSpace(upnClaim?.Value))
            {
                ms365Claims.Add(CreateMs365StringClaim("urn:ms365:userPrincipalName", upnClaim.Value));
            }

            Claim displayNameClaim = claimsPrincipal.FindFirst("name");
            if (!string.IsNullOrWhiteSpace(displayNameClaim?.Value))
            {
                ms365Claims.Add(CreateMs365StringClaim("urn:ms365:displayName", displayNameClaim.Value));
            }

            Claim idClaim = claimsPrincipal.FindFirst("http://schemas.microsoft.com/identity/claims/objectidentifier");
            if (!string.IsNullOrWhiteSpace(idClaim?.Value))
            {
                ms365Claims.Add(CreateMs365StringClaim("urn:ms365:altid", idClaim.Value));
            }

            return new Ms365Identity(ms365Claims);
        }

        private async Task<Ms365Identity> GetMs365IdentityAsync(string ms365Anchor, string anchorValue)
        {
            // A pool of exactly one runspace is created and disposed per lookup, so imported
            // modules and opened connections do not outlive this call.
            using (RunspacePool pool = RunspaceFactory.CreateRunspacePool(1, 1))
            {
                pool.Open();

                using (PowerShell ps = PowerShell.Create())
                {
                    ps.RunspacePool = pool;
                    // Order matters here. The MSOnline session must exist before the service
                    // principal search, and its application id feeds the second connect. Any step
                    // that ends with error records throws and aborts the lookup, and the using
                    // blocks still dispose the pool.
                    await ImportMsolAsync(ps).ConfigureAwait(false);
                    await ConnectMsolAsync(ps).ConfigureAwait(false);

                    string appId = await GetAppIdAsync(ps).ConfigureAwait(false);

                    await ImportCGraphAsync(ps).ConfigureAwait(false);
                    await ConnectCGraphAsync(ps, appId).ConfigureAwait(false);

                    // A missing user ends the lookup with null before any membership query runs.
                    Resource user = await GetCGraphUserAsync(ps, ms365Anchor, anchorValue).ConfigureAwait(false);
                    if (user == null)
                        return null;

                    List<Claim> ms365Claims = ConvertUserToClaims(user);
                    if (ms365Claims == null)
                        return null;

                    // Group membership is queried only when the user has a non-blank id, and only
                    // entries typed microsoft.graph.group become claims.
                    string userId = user.CGraphProperties.GetStringValue("id");
                    if (!string.IsNullOrWhiteSpace(userId))
                    {
                        IEnumerable<Resource> groups = await GetCGraphUserMemberOfAsync(ps, userId).ConfigureAwait(false);
                        ConvertMemberOf(groups, ms365Claims, new[] { "microsoft.graph.group" });
                    }

                    return new Ms365Identity(ms365Claims);
                }
            }
        }

        /// <summary>
        /// Bridges the BeginInvoke/EndInvoke pair into an awaitable task. Non-terminating errors do
        /// not fail EndInvoke, so the error stream is inspected after completion. If it holds any
        /// record, all records are joined one per line into a single Exception and the output is
        /// discarded.
        /// </summary>
        private static async Task<PSDataCollection<PSObject>> PsInvokeAsync(PowerShell ps)
        {
            PSDataCollection<PSObject> result = await Task.Factory.FromAsync(
                ps.BeginInvoke(),
                be => ps.EndInvoke(be)
            ).ConfigureAwait(false);

            if (ps.Streams.Error != null && ps.Streams.Error.Count > 0)
            {
                var errorsMessages = new System.Text.StringBuilder();
                foreach (ErrorRecord error in ps.Streams.Error)
                {
                    errorsMessages.AppendLine(error.ToString());
                }

                throw new Exception(errorsMessages.ToString());
            }

            return result;
        }

        private async Task ImportMsolAsync(PowerShell ps)
        {
            // Clearing is required because the instance is shared. Leftover commands would be
            // appended to this pipeline, and a leftover error record from an earlier call would
            // make PsInvokeAsync throw for this one.
            ps.Commands.Clear();
            ps.Streams.Error?.Clear();

            ps.AddCommand("Import-Module")
                .AddParameter("Name", "MSOnline");

            try
            {
                await PsInvokeAsync(ps).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                PolicyManagerWindowsService.GetLog().Trace(e, $"ImportMsolAsync Import-Module MSOnline error.");
                throw;
            }
        }

        private async Task ConnectMsolAsync(PowerShell ps)
        {
            ps.Commands.Clear();
            ps.Streams.Error?.Clear();

            ps.AddCommand("Connect-MsolService")
                .AddParameter("Credential", ms365Credentials);

            // The environment name is passed through unchanged here, while the second connect maps
            // it first through MapEnvToCGraphEnv.
            if (!string.IsNullOrWhiteSpace(azureEnvironment))
            {
                ps.AddParameter("AzureEnvironment", azureEnvironment);
            }

            try
            {
                await PsInvokeAsync(ps).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                PolicyManagerWindowsService.GetLog().Trace(e, $"ConnectMsolAsync Connect-MsolService error.");
                throw;
            }
        }

        private async Task<string> GetAppIdAsync(PowerShell ps)
        {
            ps.Commands.Clear();
            ps.Streams.Error?.Clear();

            // Only the first returned principal is used. An empty result or a missing
            // AppPrincipalId property yields null, and that null is passed on as the application
            // id.
            ps.AddCommand("Get-MsolServicePrincipal")
                .AddParameter("SearchString", "Daltator Administrator API Access");

            PSDataCollection<PSObject> results = await PsInvokeAsync(ps).ConfigureAwait(false);
            if (results is null || results.Count == 0)
            {
                return null;
            }

            object appPrincipalIdObj = results[0].Properties["AppPrincipalId"]?.Value;

            return appPrincipalIdObj?.ToString();
        }

        private async Task ImportCGraphAsync(PowerShell ps)
        {
            ps.Commands.Clear();
            ps.Streams.Error?.Clear();

            // The module is loaded by script so that its path is resolved from the running
            // process's base directory. -Force re-imports it even if it is already loaded, and
            // Out-Null drops its output.
            ps.AddScript("Import-Module ([System.IO.Path]::Combine([AppDomain]::CurrentDomain.BaseDirectory, 'Cyverex.Graph.PowerShell.dll')) -Force | Out-Null");

            try
            {
                await PsInvokeAsync(ps).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                PolicyManagerWindowsService.GetLog().Trace(e, $"ImportCGraphAsync Import-Module Daltator.Graph error.");
                throw;
            }
        }

        private async Task ConnectCGraphAsync(PowerShell ps, string appId)
        {
            ps.Commands.Clear();
            ps.Streams.Error?.Clear();

            ps.AddCommand("Connect-CGraph")
                .AddParameter("Credential", ms365Credentials)
                .AddParameter("TenantId", tenantId)
                .AddParameter("ApplicationId", appId);

            if (!string.IsNullOrWhiteSpace(azureEnvironment))
            {
                ps.AddParameter("Environment", MapEnvToCGraphEnv(azureEnvironment));
            }

            try
            {
                await PsInvokeAsync(ps).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                PolicyManagerWindowsService.GetLog().Trace(e, $"ImportCGraphAsync Connect-CGraph error.");
                throw;
            }
        }

        private async Task<Resource> GetCGraphUserAsync(PowerShell ps, string ms365Anchor, string anchorValue)
        {
            ps.Commands.Clear();
            ps.Streams.Error?.Clear();

            // The filter is a script block that compares the anchor attribute with the value.
            // Single quotes in the value are escaped for a single-quoted literal, so O'Brien
            // becomes O''Brien. Only the listed properties are requested.
            ps.AddCommand("Get-CGraphResource")
                .AddParameter("Resource", "users")
                .AddParameter("Filter", ScriptBlock.Create($"{ms365Anchor} -eq '{CodeGeneration.EscapeSingleQuotedStringContent(anchorValue)}'"))
                .AddParameter("Properties", new[] {
                  "id",
                  "userPrincipalName",
                  "displayName",
                  "OnPremisesDistinguishedName",
                  "OnPremisesUserPrincipalName",
                  "OnPremisesSecurityIdentifier",
                  "OnPremisesImmutableId",
                  "OnPremisesSyncEnabled" });

            PSDataCollection<PSObject> results = null;
            try
            {
                results = await PsInvokeAsync(ps).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                PolicyManagerWindowsService.GetLog().Trace(e, $"ImportCGraphAsync Connect-CGraph error.");
                throw;
            }

            if (results == null || results.Count == 0)
                return null;

            // Only the first match is used. If its base object is not a Resource the result is
            // null, which the caller treats as not found.
            return results[0]?.BaseObject as Resource;
        }

        private async Task<IEnumerable<Resource>> GetCGraphUserMemberOfAsync(PowerShell ps, string userId)
        {
            ps.Commands.Clear();
            ps.Streams.Error?.Clear();

            // Asks for transitiveMemberOf under the user's path with the All switch set, so groups
            // reached through nesting are included as well.
            ps.AddCommand("Get-CGraphResource")
                .AddParameter("Resource", "transitiveMemberOf")
                .AddParameter("Parent", $"/users/{userId}")
                .AddParameter("All");

            PSDataCollection<PSObject> results = null;
            try
            {
                results = await PsInvokeAsync(ps).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                PolicyManagerWindowsService.GetLog().Trace(e, $"ImportCGraphAsync Connect-CGraph error.");
                throw;
            }

            // An empty output gives null rather than an empty list, and ConvertMemberOf accepts
            // either. Items whose base object is not a Resource are dropped.
            if (results == null || results.Count == 0)
                return null;

            var resources = new List<Resource>();
            foreach (PSObject data in results)
            {
                Resource resource = data?.BaseObject as Resource;
                if (resource != null)
                    resources.Add(resource);
            }

            return resources;
        }

        /// <summary>
        /// Matching ignores case. For example, usgovernment gives US and azurechinacloud gives
        /// China. Three names pass through unchanged, and any other name, including an unknown one,
        /// falls back to Global.
        /// </summary>
        private static string MapEnvToCGraphEnv(string azureEnv)
        {
            if (StringComparer.OrdinalIgnoreCase.Equals("AzureCloud", azureEnv)) return "Global";
            if (StringComparer.OrdinalIgnoreCase.Equals("USGovernment", azureEnv)) return "US";
            if (StringComparer.OrdinalIgnoreCase.Equals("AzureGermanyCloud", azureEnv)) return "Germany";
            if (StringComparer.OrdinalIgnoreCase.Equals("AzureChinaCloud", azureEnv)) return "China";

            if (StringComparer.OrdinalIgnoreCase.Equals("AzureUSGovernmentCloud", azureEnv)) return "AzureUSGovernmentCloud";
            if (StringComparer.OrdinalIgnoreCase.Equals("AzurePPE", azureEnv)) return "AzurePPE";
            if (StringComparer.OrdinalIgnoreCase.Equals("AzureOneBox", azureEnv)) return "AzureOneBox";

            return "Global";
        }

        private static List<Claim> ConvertUserToClaims(Resource user)
        {
            if (user == null)
                return null;

            string userPrincipalName = user.CGraphProperties.GetStringValue("UserPrincipalName");
            string id = user.CGraphProperties.GetStringValue("Id");
            string displayName = user.CGraphProperties.GetStringValue("displayName");
            string onPremisesDistinguishedName = user.CGraphProperties.GetStringValue("OnPremisesDistinguishedName");
            string onPremisesUserPrincipalName = user.CGraphProperties.GetStringValue("OnPremisesUserPrincipalName");
            // Only a value equal to true marks the user as synced; anything else counts as not
            // synced.
            bool isOnPremisesSynced = user.CGraphProperties.GetBoolValue("OnPremisesSyncEnabled") == true;
            string onPremisesImmutableId = user.CGraphProperties.GetStringValue("OnPremisesImmutableId");
            string onPremisesSecurityIdentifier = user.CGraphProperties.GetStringValue("OnPremisesSecurityIdentifier");

            // Claims are added in a fixed order and each only when its value is non-blank. The
            // exception is adSync, which is always present as True or False from bool.ToString.
            var ms365Claims = new List<Claim>();

            if (!string.IsNullOrWhiteSpace(userPrincipalName))
            {
                ms365Claims.Add(CreateMs365StringClaim("urn:ms365:userPrincipalName", userPrincipalName));
            }

            if (!string.IsNullOrWhiteSpace(id))
            {
                ms365Claims.Add(CreateMs365StringClaim("urn:ms365:id", id));
            }

            if (!string.IsNullOrWhiteSpace(displayName))
            {
                ms365Claims.Add(CreateMs365StringClaim("urn:ms365:displayName", displayName));
            }

            if (!string.IsNullOrWhiteSpace(onPremisesDistinguishedName))
            {
                ms365Claims.Add(CreateMs365StringClaim("urn:ms365:adDN", onPremisesDistinguishedName));
            }

            if (!string.IsNullOrWhiteSpace(onPremisesUserPrincipalName))
            {
                ms365Claims.Add(CreateMs365StringClaim("urn:ms365:adUpn", onPremisesUserPrincipalName));
            }

            ms365Claims.Add(CreateMs365StringClaim("urn:ms365:adSync", isOnPremisesSynced.ToString()));

            if (!string.IsNullOrWhiteSpace(onPremisesImmutableId))
            {
                ms365Claims.Add(CreateMs365StringClaim("urn:ms365:adId", onPremisesImmutableId));
            }

            if (!string.IsNullOrWhiteSpace(onPremisesSecurityIdentifier))
            {
                ms365Claims.Add(CreateMs365StringClaim("urn:ms365:adSid", onPremisesSecurityIdentifier));
            }

            return ms365Claims;
        }

        private static void ConvertMemberOf(IEnumerable<Resource> groups,  List<Claim> claims, IEnumerable<string> allowedTypes)
        {
            if (groups == null)
                return;

            foreach (Resource group in groups)
            {
                // A null allowedTypes admits every resource. Otherwise the CGraphType property
                // must match one entry, ignoring case.
                if (allowedTypes == null || allowedTypes.Any(a => StringComparer.OrdinalIgnoreCase.Equals(group.CGraphProperties.GetStringValue("CGraphType"), a)))
                {
                    string objectIdStr = group.CGraphProperties.GetStringValue("id");
                    // Ids that do not parse as a GUID are skipped. Parsed ids are re-emitted in
                    // the standard lowercase hyphenated form, so a braced or uppercase id gives
                    // the same claim value as its plain form. Duplicates are not removed.
                    if (objectIdStr != null && Guid.TryParse(objectIdStr, out Guid groupOid))
                    {
                        claims.Add(CreateMs365StringClaim("urn:ms365:memberOf", groupOid.ToString()));
                    }
                }
            }
        }

        /// <summary>
        /// Every claim from this provider uses the XML Schema string value type and the MS365
        /// issuer, in parallel with the Win issuer used for Windows claims.
        /// </summary>
        private static Claim CreateMs365StringClaim(string name, string value)
        {
            return new Claim(name, value, "http://www.w3.org/2001/XMLSchema#string", "MS365");
        }
    }
}
