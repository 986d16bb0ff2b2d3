/*
 * Manages Exchange Online distribution groups for a tenant by turning each request into a
 * PowerShell cmdlet call with a dictionary of parameters. Each public method that reaches Exchange
 * opens its own session from the factory for the given tenant and disposes it when the using block
 * ends. On any exception it logs a warning and rethrows the original. Returned shell objects are
 * mapped to DistributionGroup with ToGraph. Creating a group and updating a distribution group
 * both end with a separate Set-DistributionGroup call for proxy addresses, which the private
 * helper runs on the caller's session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Office365.Exchange.Contracts;
using Cyverex.ServiceManager.Office365.Exchange.Extensions;
using Cyverex.ServiceManager.PowerShell.Contracts;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;

namespace Cyverex.ServiceManager.Office365.Exchange {
    /// <summary>
    /// Distribution group service
    /// </summary>
    public class DistributionGroupService : IDistributionGroupService {
        private readonly ILog logger;
        /// <summary>
        /// Creates a session per call; the methods below own the sessions they create and dispose
        /// them.
        /// </summary>
        private readonly IExchangeSessionFactory sessionFactory;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="logger">Logger</param>
        /// <param name="sessionFactory">Exchange session factory</param>
        public DistributionGroupService(ILog logger, IExchangeSessionFactory sessionFactory) {
            this.logger = logger;
            this.sessionFactory = sessionFactory;
        }

        /// <inheritdoc />
        public async Task AddMemberAsync(string tenantId, string groupId, string memberId) {
            try {
                // The awaited factory call sits inside the try, so a failure to open the session
                // is logged and rethrown in the same way as a failed cmdlet.
                using (var session = await sessionFactory.CreateAsync(tenantId)) {
                    logger.Info($"Adding DL member. Group: {groupId} Member: {memberId}");

                    // BypassSecurityGroupManagerCheck lets the cmdlet change the group even when
                    // the session's account is not one of the group's managers.
                    var args = new Dictionary<string, object> {
                        { "Identity", groupId },
                        { "Member", memberId },
                        { "BypassSecurityGroupManagerCheck", true }
                    };

                    await session.InvokeAsync("Add-DistributionGroupMember", args);

                    logger.Info($"Member {memberId} was added to the DL {groupId}");
                }
            } catch (Exception e) {
                logger.Warn($"Failed to add a DL member. Group: {groupId} Member: {memberId}", e);

                // A bare throw rethrows the same exception with its stack trace, so callers see
                // the cmdlet's failure unchanged after the warning.
                throw;
            }
        }

        /// <inheritdoc />
        public async Task RemoveMemberAsync(string tenantId, string groupId, string memberId) {
            try {
                using (var session = await sessionFactory.CreateAsync(tenantId)) {
                    logger.Info($"Removing DL member. Group: {groupId} Member: {memberId}");

                    // Confirm set to false suppresses the cmdlet's confirmation prompt, which a
                    // non-interactive session could not answer.
                    var args = new Dictionary<string, object> {
                        { "Identity", groupId },
                        { "Member", memberId },
                        { "Confirm", false },
                        { "BypassSecurityGroupManagerCheck", true }
                    };
                    await session.InvokeAsync("Remove-DistributionGroupMember", args);

                    logger.Info($"Member {memberId} was removed from the DL {groupId}");
                }
            } catch (Exception e) {
                logger.Warn($"Failed to remove a DL member. Group: {groupId} Member: {memberId}", e);

                throw;
            }
        }

        /// <inheritdoc />
        public async Task<DistributionGroup> GetAsync(string tenantId, string groupId) {
            try {
                using (var session = await sessionFactory.CreateAsync(tenantId)) {
                    logger.Info($"Getting DL props: {groupId}");

                    var args = new Dictionary<string, object>() {
                        { "Identity", groupId }
                    };

                    var result = await session.InvokeAsync("Get-DistributionGroup", args);

                    // An empty result is turned into NotFoundException; the catch below logs it
                    // and rethrows it like any other failure.
                    if (!result.Any())
                        throw new NotFoundException(Errors.Exchange_DistributionGroupNotFound, groupId);

                    // Only the first returned object is mapped; any further matches for Identity
                    // are dropped.
                    return result.First().ToGraph<DistributionGroup>();
                }
            } catch (Exception e) {
                logger.Warn($"Failed to get a DL. Id: {groupId}", e);

                throw;
            }
        }

        /// <inheritdoc />
        public async Task DeleteAsync(string tenantId, string groupId) {
            try {
                using (var session = await sessionFactory.CreateAsync(tenantId)) {
                    logger.Info($"Deleting DL: {groupId}");

                    var args = new Dictionary<string, object>() {
                        { "Identity", groupId },
                        { "Confirm", false },
                        { "BypassSecurityGroupManagerCheck", true }
                    };

                    // Nothing is returned or logged on success; the only sign that the group was
                    // removed is the absence of an exception.
                    await session.InvokeAsync("Remove-DistributionGroup", args);
                }
            } catch (Exception e) {
                logger.Warn($"Failed to delete a DL. Id: {groupId}", e);

                throw;
            }
        }

        /// <inheritdoc />
        public async Task<IEnumerable<DistributionGroup>> GetGroupsAsync(string tenantId, IEnumerable<string> ids) {
            try {
                using (var session = await sessionFactory.CreateAsync(tenantId)) {
                    logger.Info($"Getting groups: {string.Join(";", ids)}");

                    // Builds a filter of equality tests on ExternalDirectoryObjectId joined with
                    // -or, doubling single quotes so that each id stays inside its quoted literal.
                    // For the ids a and b'c the filter is ExternalDirectoryObjectId -eq 'a' -or
                    // ExternalDirectoryObjectId -eq 'b''c'. A null id becomes an empty literal.
                    var filter = string.Join(" -or ", ids.Select(id => $"ExternalDirectoryObjectId -eq '{id?.Replace("'", "''")}'"));
                    var args = new Dictionary<string, object>() {
                        { "Filter", filter }
                    };

                    var result = await session.InvokeAsync("Get-DistributionGroup", args);

                    // ToArray runs the mapping before the session is disposed at the end of the
                    // using block.
                    return result
                        .Select(m => m.ToGraph<DistributionGroup>())
                        .ToArray();
                }
            } catch (Exception e) {
                logger.Warn("Failed to get groups", e);

                throw;
            }
        }

        /// <inheritdoc />
        public async Task<DistributionGroup> CreateAsync(string tenantId, GraphObject group) {
            try {
                using (var session = await sessionFactory.CreateAsync(tenantId)) {
                    // securityEnabled chooses the group Type: true creates a Security group, while
                    // false or a missing value creates a Distribution group.
                    var isSecurity = group.Get("securityEnabled", false);
                    var args = new Dictionary<string, object>() {
                        { "Type", isSecurity ? "Security" : "Distribution" },
                        { "Confirm", false }
                    };

                    // Both name and displayName come from displayName, so the new group's name
                    // equals its display name; when displayName is missing, null is passed for
                    // both.
                    args["name"] = group.Get<string>("displayName", null);

                    // IMPORTANT!
                    // There is a conflict between Exchange.New-DistributionGroup & Azure.New-UnifiedGroup cmdlets
                    // The first is Exchange's cmdlet located in %ProgramFiles%\Microsoft\Exchange Server\v15\RemotePowerShell\[tenant@context]\NewDistributionGroup.cs
                    // The latter came from somewhere, and seems is used by the Azure
                    // https://docs.microsoft.com/en-us/powershell/module/exchange/distribution-lists/new-distributiongroup?view=exchange-ps
                    // We use the EXO session (the first one), but PSModulePath has the higher env priority
                    //
                    // The main confusing is a lacking of displayName parameter, passing it leads to the exception:
                    // "A parameter cannot be found that matches parameter name 'displayName'". 
                    // Eventually, it runs the Azure's cmdlet, see https://github.com/PowerShell/PowerShell/issues/4090
                    args["displayName"] = group.Get<string>("displayName", null);

                    // Optional properties are added only when present and non-null, so the
                    // cmdlet's defaults apply to anything left out; each source key is renamed to
                    // the matching cmdlet parameter.
                    if (group.IsNotNullValue("mailNickname")) {
                        args["alias"] = group.Get<string>("mailNickname", null);
                    }
                    if (group.IsNotNullValue("mail")) {
                        args["primarySmtpAddress"] = group.Get<string>("mail", null);
                    }
                    if (group.IsNotNullValue("description")) {
                        args["description"] = group.Get<string>("description", null);
                    }
                    if (group.IsNotNullValue("hideFromAddressLists")) {
                        args["hiddenFromAddressListsEnabled"] = group.Get("hideFromAddressLists", false);
                    }

                    var result = await session.InvokeAsync("New-DistributionGroup", args);
                    // First throws if the cmdlet returns no object, and the outer catch logs and
                    // rethrows that failure.
                    var created = result.First().ToGraph<DistributionGroup>();

                    var proxyAddresses = group.Get<IEnumerable<string>>("proxyAddresses", null);
                    if (proxyAddresses != null && proxyAddresses.Any()) {
                        try {
                            // Proxy addresses are set in a second call after creation, addressed
                            // by the new group's externalDirectoryObjectId. A failure there is
                            // only logged, so the created group is still returned, just without
                            // the extra addresses.
                            await UpdateProxyAddressesGroupAsync(session, created.externalDirectoryObjectId, proxyAddresses?.ToArray());
                        } catch (Exception exc) {
                            logger.Warn($"Failed to update proxy addressses for {created.name} : {exc.Message}");
                        }
                    }

                    return created;
                }
            } catch (Exception e) {
                logger.Warn($"Failed to create a DL {group}", e);

                throw;
            }
        }

        /// <inheritdoc />
        public async Task<IEnumerable<string>> UpdateUnifiedGroupAsync(string tenantId, string groupId, GraphObject group) {
            // https://docs.microsoft.com/en-us/powershell/module/exchange/unified-groups/set-unifiedgroup?view=exchange-ps
            var updated = new List<string>();

            try {
                // Only mail and proxyAddresses are applied to a unified group; any other property
                // in group is ignored.
                var primaryMail = group.Get<string>("mail", null);
                var proxyAddresses = group.Get<IEnumerable<string>>("proxyAddresses", null)?.ToArray();

                // With no primary mail and no proxy addresses, nothing changes, no session is
                // opened and an empty array is returned.
                if (string.IsNullOrEmpty(primaryMail) && (proxyAddresses?.Any() != true)) {
                    return Array.Empty<string>();
                }

                using (var session = await sessionFactory.CreateAsync(tenantId)) {
                    // Invokes when primary mail found
                    if (!string.IsNullOrEmpty(primaryMail)) {
                        var args1 = new Dictionary<string, object>() {
                            { "Identity", groupId },
                            { "Confirm", false },
                            { "PrimarySmtpAddress", primaryMail }
                        };

                        // The primary address and the proxy addresses go out as two separate
                        // Set-UnifiedGroup calls. If the second call fails, the first has already
                        // taken effect and the exception propagates instead of a partial list.
                        await session.InvokeAsync("Set-UnifiedGroup", args1);
                        updated.Add("mail");
                    }

                    // Invokes when we have at least one proxy address
                    if (proxyAddresses?.Any() == true) {
                        var args1 = new Dictionary<string, object>() {
                            {"Identity", groupId },
                            {"Confirm", false},
                            { "EmailAddresses", proxyAddresses }
                        };

                        await session.InvokeAsync("Set-UnifiedGroup", args1);
                        updated.Add("proxyAddresses");
                    }
                }


                // Returns the source property names that were applied, for example mail and
                // proxyAddresses when both were given.
                return updated;
            } catch (Exception e) {
                logger.Warn($"Failed to update unified group {groupId}", e);

                throw;
            }
        }

        /// <inheritdoc />
        public async Task<IEnumerable<string>> UpdateDistributionGroupAsync(string tenantId, string groupId, GraphObject group) {
            try {
                var updated = new List<string>();
                // Identity and Confirm are always present, so whether to call
                // Set-DistributionGroup is decided by updated rather than by the dictionary's
                // size.
                var parameters = new Dictionary<string, object>() {
                    { "Identity", groupId },
                    { "Confirm", false }
                };

                // Copies a property to the cmdlet parameter targetName when IsValueSet reports it,
                // and records the source name in updated. Inclusion here depends on IsValueSet,
                // not on the IsNotNullValue test that CreateAsync uses.
                void ProcessIfValueSet(string targetName, string name) {
                    if (group.IsValueSet(name)) {
                        if ((group.Get(name) is IEnumerable<string> values) && values != null) {
                            values.ToArray();
                        }

                        parameters[targetName] = group.Get(name);
                        updated.Add(name);
                    }
                }

                // Each call maps a cmdlet parameter to a source property; for example,
                // mailNickname becomes alias and hideFromAddressLists becomes
                // hiddenFromAddressListsEnabled.
                ProcessIfValueSet("name", "name");
                ProcessIfValueSet("displayName", "displayName");
                ProcessIfValueSet("alias", "mailNickname");
                ProcessIfValueSet("description", "description");
                ProcessIfValueSet("primarySmtpAddress", "mail");
                ProcessIfValueSet("hiddenFromAddressListsEnabled", "hideFromAddressLists");

                // proxyAddresses stays out of the parameter table because the helper sends it in
                // its own call after the other properties.
                var proxyAddresses = group.Get<IEnumerable<string>>("proxyAddresses", null)?.ToArray();
                // A session is opened only when something needs to change; otherwise the method
                // returns an empty list without contacting Exchange.
                if (updated.Any() || (proxyAddresses?.Any() == true)) {
                    using (var session = await sessionFactory.CreateAsync(tenantId)) {
                        if (updated.Any()) {
                            await session.InvokeAsync("Set-DistributionGroup", parameters);
                        }
                        if (proxyAddresses?.Any() == true) {
                            await UpdateProxyAddressesGroupAsync(session, groupId, proxyAddresses);
                            // proxyAddresses is recorded only after the helper succeeds; unlike in
                            // CreateAsync, a failure here propagates to the caller.
                            updated.Add("proxyAddresses");
                        }
                    }
                }

                return updated;
            } catch (Exception e) {
                logger.Warn($"Failed to update a DL {groupId}", e);

                throw;
            }
        }

        /// <summary>
        /// Replaces the group's email addresses with the given array through Set-DistributionGroup,
        /// on a session that the caller owns and disposes. The helper logs its own warning, so a
        /// failure is logged a second time by the calling method.
        /// </summary>
        private async Task UpdateProxyAddressesGroupAsync(IExchangeSession session, string groupId, string[] addresses) {
            try {
                var args = new Dictionary<string, object>() {
                    {"Identity", groupId },
                    {"Confirm", false },
                    {"emailAddresses", addresses }
                };

                await session.InvokeAsync("Set-DistributionGroup", args);
            } catch (Exception e) {
                logger.Warn($"Failed to update DL {groupId} addresses", e);

                throw;
            }
        }
    }
}
