/*
 * Manages Exchange Online distribution groups and unified groups for a tenant. Each request
 * becomes a named Exchange command plus a parameter dictionary, sent through the injected command
 * invoker. Every public method logs its intent, and on failure logs a warning with the exception
 * and rethrows it. Reads convert the returned objects to DistributionGroup through ToDerivedType.
 * Create and update map Graph-style property names from a GraphObject onto command parameter
 * names, and proxy addresses go through a separate Set-DistributionGroup call made after the main
 * command by a shared private helper.
 */
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Office365.Exchange.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Res = Cyverex.ServiceManager.Resources.Errors;

namespace Cyverex.ServiceManager.Office365.Exchange
{
    /// <summary>
    /// Keeps no state between calls beyond the logger and the invoker, so one instance can serve
    /// any tenant because each call passes the tenant id.
    /// </summary>
    public class RestDistributionGroupService : IDistributionGroupService
    {
        private readonly ILog logger;
        private readonly IExoCommandInvoker commandInvoker;

        public RestDistributionGroupService(ILog logger, IExoCommandInvoker commandInvoker)
        {
            this.logger = logger;
            this.commandInvoker = commandInvoker;
        }

        public async Task AddMemberAsync(string tenantId, string groupId, string memberId)
        {
            try
            {
                logger.Info($"Adding DL member. Group: {groupId} Member: {memberId}");

                // BypassSecurityGroupManagerCheck lets the command run even when the calling
                // identity is not listed as a manager of the group.
                var parameters = new Dictionary<string, object>
                {
                    ["Identity"] = groupId,
                    ["Member"] = memberId,
                    ["BypassSecurityGroupManagerCheck"] = true
                };

                await commandInvoker.InvokeAsync(tenantId, "Add-DistributionGroupMember", parameters);
                logger.Info($"Member {memberId} was added to the DL {groupId}");
            }
            catch (Exception e)
            {
                logger.Warn($"Failed to add a DL member. Group: {groupId} Member: {memberId}", e);
                // A bare throw rethrows the original exception with its stack trace, so callers
                // see the invoker's own error rather than a wrapped one.
                throw;
            }
        }

        public async Task RemoveMemberAsync(string tenantId, string groupId, string memberId)
        {
            try
            {
                logger.Info($"Removing DL member. Group: {groupId} Member: {memberId}");

                // Confirm set to false suppresses the confirmation prompt that the removal command
                // would otherwise raise.
                var parameters = new Dictionary<string, object>
                {
                    ["Identity"] = groupId,
                    ["Member"] = memberId,
                    ["Confirm"] = false,
                    ["BypassSecurityGroupManagerCheck"] = true
                };

                await commandInvoker.InvokeAsync(tenantId, "Remove-DistributionGroupMember", parameters);
                logger.Info($"Member {memberId} was removed from the DL {groupId}");
            }
            catch (Exception e)
            {
                logger.Warn($"Failed to remove a DL member. Group: {groupId} Member: {memberId}", e);
                throw;
            }
        }

        public async Task<DistributionGroup> GetAsync(string tenantId, string groupId)
        {
            try
            {
                logger.Info($"Getting DL props: {groupId}");
                var result = await commandInvoker.InvokeAsync(tenantId, "Get-DistributionGroup", new Dictionary<string, object>
                {
                    ["Identity"] = groupId
                });

                // An empty result becomes a NotFoundException carrying the group id. If several
                // objects match, only the first is converted and returned.
                if (!result.Any())
                    throw new NotFoundException(Res.Exchange_DistributionGroupNotFound, groupId);

                return result.First().ToDerivedType<DistributionGroup>();
            }
            catch (Exception e)
            {
                logger.Warn($"Failed to get a DL. Id: {groupId}", e);
                throw;
            }
        }

        public async Task DeleteAsync(string tenantId, string groupId)
        {
            try
            {
                logger.Info($"Deleting DL: {groupId}");
                // Deletion needs the same confirmation suppression and manager bypass as member
                // removal, and the result of the command is ignored.
                await commandInvoker.InvokeAsync(tenantId, "Remove-DistributionGroup", new Dictionary<string, object>()
                {
                    ["Identity"] = groupId,
                    ["Confirm"] = false,
                    ["BypassSecurityGroupManagerCheck"] = true
                });
            }
            catch (Exception e)
            {
                logger.Warn($"Failed to get a DL. Id: {groupId}", e);
                throw;
            }
        }

        public async Task<IEnumerable<DistributionGroup>> GetGroupsAsync(string tenantId, IEnumerable<string> ids)
        {
            try
            {
                logger.Info($"Getting groups: {string.Join(";", ids)}");

                // Builds one server-side filter that ORs an equality test per id. Single quotes
                // are doubled so an id stays inside its quoted literal; for example ids a1 and O'b
                // give "ExternalDirectoryObjectId -eq 'a1' -or ExternalDirectoryObjectId -eq
                // 'O''b'". A null id becomes an empty literal, and an empty id list yields an
                // empty filter string.
                var filter = string.Join(" -or ", ids.Select(id => $"ExternalDirectoryObjectId -eq '{id?.Replace("'", "''")}'"));
                var result = await commandInvoker.InvokeAsync(tenantId, "Get-DistributionGroup", new Dictionary<string, object>()
                {
                    ["Filter"] = filter
                });

                // ToArray forces every conversion inside the try block, so a conversion failure is
                // logged here rather than surfacing later when the caller enumerates.
                return result.Select(m => m.ToDerivedType<DistributionGroup>()).ToArray();
            }
            catch (Exception e)
            {
                logger.Warn("Failed to get groups", e);
                throw;
            }
        }

        public async Task<DistributionGroup> CreateAsync(string tenantId, GraphObject group)
        {
            try
            {
                // A missing securityEnabled counts as false, which creates a plain Distribution
                // group; true creates a Security group.
                var securityEnabled = group.Get("securityEnabled", false);
                var parameters = new Dictionary<string, object>()
                {
                    ["Type"] = securityEnabled ? "Security" : "Distribution",
                    ["Confirm"] = false
                };

                // Both the name and displayName parameters come from the Graph displayName.
                parameters["name"] = group.Get<string>("displayName");
                parameters["displayName"] = group.Get<string>("displayName");

                // Optional properties are sent only when present and non-null, so anything absent
                // is left to the command's defaults.
                if (group.IsNotNullValue("mailNickname"))
                    parameters["alias"] = group.Get<string>("mailNickname");

                if (group.IsNotNullValue("mail"))
                    parameters["primarySmtpAddress"] = group.Get<string>("mail");

                if (group.IsNotNullValue("description"))
                    parameters["description"] = group.Get<string>("description");

                if (group.IsNotNullValue("hideFromAddressLists"))
                    parameters["hiddenFromAddressListsEnabled"] = group.Get<bool>("hideFromAddressLists");

                var res = await commandInvoker.InvokeAsync(tenantId, "New-DistributionGroup", parameters);
                // First throws InvalidOperationException on an empty result, and the outer catch
                // logs and rethrows it.
                var created = res.First().ToDerivedType<DistributionGroup>();

                // Proxy addresses can only be set once the group exists, so they are applied
                // afterwards, using the new group's external directory object id as the identity.
                var proxyAddresses = group.Get<IEnumerable<string>>("proxyAddresses", null);
                if (proxyAddresses != null && proxyAddresses.Any())
                {
                    try
                    {
                        await UpdateProxyAddressesGroupAsync(tenantId, created.externalDirectoryObjectId, 
                            proxyAddresses?.ToArray());
                    }
                    catch (Exception e)
                    {
                        // A proxy address failure is logged with its message only and not
                        // rethrown, so creation still returns the group even though its addresses
                        // were not applied.
                        logger.Warn($"Failed to update proxy addressses for {created.name} : {e.Message}");
                    }
                }

                return created;
            }
            catch(Exception e)
            {
                logger.Warn($"Failed to create a DL {group}", e);
                throw;
            }
        }

        public async Task<IEnumerable<string>> UpdateUnifiedGroupAsync(string tenantId, string groupId, GraphObject group)
        {
            // Collects the Graph names of the properties actually applied, and this list becomes
            // the method's result.
            var updated = new List<string>();
            try
            {
                var mail = group.Get<string>("mail");
                var proxyAddresses = group.Get<IEnumerable<string>>("proxyAddresses", null)?.ToArray();
                // When neither mail nor any proxy address is given, it returns an empty list
                // without calling the invoker.
                if (string.IsNullOrEmpty(mail) && (proxyAddresses == null || !proxyAddresses.Any()))
                    return Array.Empty<string>();

                if (!string.IsNullOrEmpty(mail))
                {
                    var parameters = new Dictionary<string, object>()
                    {
                        ["Identity"] = groupId,
                        ["Confirm"] = false,
                        ["PrimarySmtpAddress"] = mail,
                    };

                    // Mail and proxy addresses go out in two separate Set-UnifiedGroup calls. If
                    // the second one fails, the primary address is already changed and the
                    // exception still propagates.
                    await commandInvoker.InvokeAsync(tenantId, "Set-UnifiedGroup", parameters);
                    updated.Add("mail");
                }
                if (proxyAddresses != null && proxyAddresses.Any())
                {
                    var parameters = new Dictionary<string, object>()
                    {
                        ["Identity"] = groupId,
                        ["Confirm"] = false,
                        ["EmailAddresses"] = proxyAddresses,
                    };

                    await commandInvoker.InvokeAsync(tenantId, "Set-UnifiedGroup", parameters);
                    updated.Add("proxyAddresses");
                }

                return updated;
            }
            catch (Exception e)
            {
                logger.Warn($"Failed to update unified group {groupId}", e);
                throw;
            }
        }

        /// <summary>
        /// Returns the Graph names of the properties it changed, for example "mailNickname" and
        /// "proxyAddresses".
        /// </summary>
        public async Task<IEnumerable<string>> UpdateDistributionGroupAsync(string tenantId, string groupId, GraphObject group)
        {
            try
            {
                var updated = new List<string>();
                var parameters = new Dictionary<string, object>()
                {
                    ["Identity"] = groupId,
                    ["Confirm"] = false
                };

                // The first argument is the command parameter name and the second is the Graph
                // property. For example, a set mailNickname becomes parameters["alias"] and adds
                // "mailNickname" to the result.
                UpdateIfValueSet("name", "name");
                UpdateIfValueSet("displayName", "displayName");
                UpdateIfValueSet("alias", "mailNickname");
                UpdateIfValueSet("description", "description");
                UpdateIfValueSet("primarySmtpAddress", "mail");
                UpdateIfValueSet("hiddenFromAddressListsEnabled", "hideFromAddressLists");

                var proxyAddresses = group.Get<IEnumerable<string>>("proxyAddresses", null)?.ToArray();
                // Set-DistributionGroup is invoked only when at least one scalar property was
                // copied, so a dictionary holding just Identity and Confirm is never sent.
                if (updated.Any() || (proxyAddresses != null && proxyAddresses.Any()))
                {
                    if (updated.Any())
                        await commandInvoker.InvokeAsync(tenantId, "Set-DistributionGroup", parameters);

                    if (proxyAddresses != null && proxyAddresses.Any())
                    {
                        // Proxy addresses are applied in their own call after the main update, so
                        // a failure here leaves the scalar changes in place and propagates.
                        await UpdateProxyAddressesGroupAsync(tenantId, groupId, proxyAddresses);
                        updated.Add("proxyAddresses");
                    }
                }

                return updated;

                // This local function captures group, parameters and updated from the enclosing
                // method, and copies the raw value of each property for which IsValueSet is true.
                void UpdateIfValueSet(string targetName, string name)
                {
                    if (group.IsValueSet(name))
                    {
                        var values = group.Get(name) as IEnumerable<string>;
                        if (values != null)
                            values?.ToArray();

                        // The value is passed exactly as Get returns it, with no conversion to the
                        // command's expected type.
                        parameters[targetName] = group.Get(name);
                        updated.Add(name);
                    }
                }
            }
            catch(Exception e)
            {
                logger.Warn($"Failed to update a DL {groupId}", e);
                throw;
            }
        }

        /// <summary>
        /// Shared by CreateAsync and UpdateDistributionGroupAsync. It sends the whole address array
        /// as emailAddresses, so the group's address list is set to exactly these entries.
        /// </summary>
        private async Task UpdateProxyAddressesGroupAsync(string tenantId, string groupId, string[] addresses)
        {
            try
            {
                var parameters = new Dictionary<string, object>()
                {
                    ["Identity"] = groupId,
                    ["Confirm"] = false,
                    ["emailAddresses"] = addresses
                };

                await commandInvoker.InvokeAsync(tenantId, "Set-DistributionGroup", parameters);
            }
            catch (Exception e)
            {
                // It logs and rethrows, so in CreateAsync a failure is logged here and then again
                // by the caller's catch, which swallows it.
                logger.Warn($"Failed to update DL {groupId} addresses", e);
                throw;
            }
        }
    }
}
