/*
 * Seeds authority data at startup: four built-in roles first, then the principals listed in the
 * AuthProvision.json template. Roles are matched by claim and created or updated in place, while
 * principals are only created when no matching record exists. Each role and each principal is
 * handled in its own try block, so a failure is logged as a warning and the remaining entries
 * still run.
 */
using System;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Authorization.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Authority;
using Cyverex.ServiceManager.Service.Contracts;
using log4net;

namespace Cyverex.ServiceManager.Authorization
{
    public class AuthInitializationTask : IInitializationTask
    {
        private readonly IRequestService requestService;
        private readonly ITemplateLoader templateLoader;
        private readonly ILog logger;

        public AuthInitializationTask ( IRequestService requestService, ITemplateLoader templateLoader, ILog logger )
        {
            this.requestService = requestService;
            this.templateLoader = templateLoader;
            this.logger = logger;
        }

        public bool IsMaintenanceCompatible => true;

        public async Task InitializeAsync ()
        {
            await SeedRolesAsync().ConfigureAwait(false);
            await SeedUsersAsync().ConfigureAwait(false);
        }

        private async Task SeedRolesAsync ()
        {
            // The claim strings are the fixed lookup keys; names and descriptions come from
            // localized resources and may change, which EnsureRoleExistsAsync then writes back.
            var roles = new[]
            {
                new authorityRole {name = Messages.Role_Name_GlobalAdmin, claim = "GlobalAdmin", description = Messages.Role_Description_GlobalAdmin},
                new authorityRole {name = Messages.Role_Name_GlobalReader, claim = "GlobalReader", description = Messages.Role_Description_GlobalReader},
                new authorityRole {name = Messages.Role_Name_Agent, claim = "Agent", description = Messages.Role_Description_Agent},
                new authorityRole {name = Messages.Role_Name_AgentRegistration, claim = "AgentRegistration", description = Messages.Role_Description_AgentRegistration}
            };

            foreach (var role in roles)
            {
                try
                {
                    await EnsureRoleExistsAsync(role);
                }
                catch (Exception ex)
                {
                    logger.Warn("Failed to seed role " + role.name, ex);
                }
            }
        }

        private async Task SeedUsersAsync ()
        {
            var users = await templateLoader.LoadAsync<authorityPrincipal[]>("AuthProvision.json", false, false).ConfigureAwait(false);

            // A missing template or an empty array seeds no principals.
            if (users == null || users.Length <= 0)
                return;

            foreach (var entry in users)
            {
                try
                {
                    //Massage the principals before further processing
                    var netbios = entry.name.SplitNetbiosName();

                    //Set alternate name to the name without NETBIOS
                    if (string.IsNullOrEmpty(entry.alternateName))
                    {
                        // alternateName is filled only when the entry has none and the split
                        // returned a first part; it then takes the second part of the split.
                        if (netbios.Item1 != null)
                        {
                            //Set alternate name
                            entry.alternateName = netbios.Item2;
                        }
                    }

                    //Search for existing principal
                    var obj = await CheckPrincipalExistsAsync(entry).ConfigureAwait(false);

                    // An existing principal is left unchanged; provisioning never updates one.
                    if (!obj)
                    {
                        //Set external id if not set
                        if (entry.externalId == null)
                        {
                            // A null externalId is stored as an empty string; the existence check
                            // above has already run and treated the missing id as a name-only
                            // match.
                            entry.externalId = string.Empty;
                        }

                        var result = await requestService.CreateAsync(GraphPath.Admins, entry).ConfigureAwait(false);
                        // Falls back to an empty string when the created object has no id, so the
                        // log line still forms.
                        var id = result.Get("id", string.Empty);

                        logger.Info("Principal " + entry.name + " is registered. Id: " + id);
                    }
                }
                catch (Exception ex)
                {
                    logger.Warn("Unable to create a user account " + entry.name, ex);
                }
            }
        }

        private async Task EnsureRoleExistsAsync ( authorityRole role )
        {
            // The claim is escaped before being placed in single quotes in the filter.
            var options = new QueryOption[]
            {
                new FilterOption("claim eq \'" + UriHelper.EscapeValue(role.claim) + "\'")
            };

            // objectPath is requested because GetObjectPath needs it for the update; name and
            // description are fetched for the comparison below.
            var existing = await requestService.SearchFirstAsync<authorityRole>(GraphPath.Roles, new[] { "objectPath", "description", "name" }, options).ConfigureAwait(false);
            // Only name and description are compared; when both match nothing is written, so
            // repeated startups cause no updates.
            if (existing == null)
            {
                //Create a role
                await requestService.CreateAsync(GraphPath.Roles, role).ConfigureAwait(false);
            }
            else if (existing.name != role.name || existing.description != role.description)
            {
                //Update the role if it differs
                await requestService.UpdateAsync(existing.GetObjectPath(), role).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Builds a filter where source and type must equal the principal's, plus the name or, when
        /// an externalId is set, the name or that externalId. Example with an id: source eq
        /// '&lt;source&gt;' and type eq '&lt;type&gt;' and (name eq '&lt;name&gt;' or externalId eq
        /// '&lt;id&gt;'). Only the id column is selected, since a non-null first hit is all that is
        /// needed.
        /// </summary>
        private async Task<bool> CheckPrincipalExistsAsync ( authorityPrincipal principal )
        {
            //Filter to validate if principal is already registered
            var filter = string.Format("{0} eq '{1}' and {2} eq '{3}'", nameof(authorityPrincipal.source), principal.source, nameof(authorityPrincipal.type), principal.type);
            // externalId is read through Get; an empty value falls back to the name-only clause.
            var id = principal.Get<string>(nameof(authorityPrincipal.externalId));

            if (string.IsNullOrEmpty(id))
            {
                filter += string.Format(" and {0} eq '{1}'", nameof(authorityPrincipal.name), UriHelper.EscapeValue(principal.name));
            }
            else
            {
                filter += string.Format(" and ({0} eq '{1}' or {2} eq '{3}')", nameof(authorityPrincipal.name), UriHelper.EscapeValue(principal.name), nameof(authorityPrincipal.externalId), UriHelper.EscapeValue(id));
            }

            //Prepare query option
            var options = new QueryOption[]
            {
                new FilterOption(filter)
            };

            //Execute filter query
            var result = await requestService.SearchFirstAsync<authorityPrincipal>(GraphPath.Principals, new[] { nameof(authorityPrincipal.id) }, options).ConfigureAwait(false);
            return result != null;
        }
    }
}
