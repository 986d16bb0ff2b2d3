using Cyverex.ServiceManager.Alerting.Contracts;
using Cyverex.ServiceManager.Alerting.Contracts.Exceptions;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Configuration.Contracts;
using Cyverex.ServiceManager.Office365.Teams.Contracts.Models;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using log4net;
using Microsoft.Extensions.Primitives;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Alerting.Teams;

public class TeamsConnectorConfig : ITeamsConnectorConfig
{
    private readonly ILog logger;
    private readonly teamsConnector settings;
    private readonly IIdentityLookup identityLookup;
    private readonly IRequestService requestService;
    private readonly ITeamsIdentities teamsIdentities;
    private readonly ICredentialService credentialService;

    public TeamsConnectorConfig(IRequestService requestService, IIdentityLookup identityLookup,
        ICredentialService credentialService, ITeamsIdentities teamsIdentities, ILog logger, GraphObject settings)
    {
        this.logger = logger;
        this.identityLookup = identityLookup;
        this.requestService = requestService;
        this.teamsIdentities = teamsIdentities;
        this.credentialService = credentialService;
        this.settings = settings.ToDerivedType<teamsConnector>();
    }

    /// <summary>
    /// When <see cref="Configured"/> is set this method populates <see cref="Team"/> and <see cref="Channel"/> by resolving the
    /// configured team and channel names to object ids.
    /// </summary>
    /// <returns>True when the <see cref="Channel"/> was resolved.</returns>
    public async Task<bool> InitAsync()
    {
        // Resolution runs only once: after Channel is set, Initialized stays true and later calls
        // return without new lookups. When team or channel is empty, nothing is looked up and the
        // result is false.
        if (!Initialized && Configured)
        {
            var tenants = await GetTenantsAsync().ConfigureAwait(false);

            await InitAsync(tenants).ConfigureAwait(false);
        }

        return Initialized;
    }

    /// <summary>
    /// Gets the connector settings used to configure this instance.
    /// </summary>
    public alertConnector Settings => settings;

    /// <summary>
    /// Gets the team object or null when not intialized.
    /// </summary>
    public GraphObject? Team { get; private set; }

    /// <summary>
    /// Gets the channel object or null when not intialized.
    /// </summary>
    public GraphObject? Channel { get; private set; }

    /// <summary>
    /// Gets the identity collection of default mentions configured by the connector.
    /// </summary>
    public IEnumerable<TeamsIdentitySet>? DefaultMentions { get; private set; }

    /// <summary>
    /// Gets if this instance has resolved the configured identities to object.
    /// </summary>
    public bool Initialized => Channel != null;

    /// <summary>
    /// Gets if this instance was configured with team and channel names to resolve.
    /// </summary>
    private bool Configured => !string.IsNullOrEmpty(settings.team) && !string.IsNullOrEmpty(settings.channel);

    /// <summary>
    /// Checks if the properties are correctly configured by the connector and if the <see cref="Channel"/> is accessible.
    /// Exceptions will be thrown if the check failed.
    /// </summary>
    /// <exception cref="NotFoundException">Monitor or its object were not found.</exception>
    /// <exception cref="TeamArchivedException">Team is archived and can not be posted into.</exception>
    /// <exception cref="TeamsForbiddenException">The channel messages could not be accesed.</exception>
    public async Task CheckAsync()
    {
        var tenants = await GetTenantsAsync().ConfigureAwait(false);

        await CheckAsync(tenants).ConfigureAwait(false);
    }

    /// <summary>
    /// Finds the configured Team and Channel ids. When the Team or Channel are not found then they are created.
    /// </summary>
    public async Task AutoConfigureAsync()
    {
        // An already resolved channel is reused, so nothing is created a second time on repeated
        // calls.
        if (Initialized) return;

        var tenants = await GetTenantsAsync().ConfigureAwait(false);

        // A NotFoundException for a missing team or channel is absorbed so the creation code
        // below can run; tenants is non-empty here because any other failure is rethrown.
        try
        {
            await CheckAsync(tenants).ConfigureAwait(false);
        }
        catch (NotFoundException) when (Configured && tenants.Any() && (Team == null || Channel == null))
        {
            // the missing team or channel is created below
        }

        // team not found, create one
        if (Team == null)
        {
            // A new team always goes into the first tenant returned, even when several tenants
            // matched the filter.
            Team = await CreateTeamAsync(tenants.First(), settings.team).ConfigureAwait(false);
        }

        // channel not found, create one
        if (Channel == null)
        {
            Channel = await CreateChannelAsync(tenants.First(), Team.GetId(), settings.channel).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Tenants are searched in order and the loop stops at the first tenant holding both team and
    /// channel. Team keeps the last team found, so with no matching channel anywhere it may point
    /// to a team in a later tenant than expected.
    /// </summary>
    private async Task InitAsync(IEnumerable<string> tenantIds)
    {
        // its good to set main mentions in case we are targeting a channel.
        // a target user can always be mentioned afterwards dynamically by a report.

        foreach (var tenantId in tenantIds)
        {
            var team = await identityLookup.LookupTeamAsync(settings.team, tenantId).ConfigureAwait(false);

            if (team != null)
            {
                Team = team;

                logger.Info("Team was found: " + settings.team);

                var channel =
                    await identityLookup
                        .LookupChannelAsync(settings.channel, Team.GetId(), tenantId)
                        .ConfigureAwait(false);

                // Channel is assigned even when null, so a miss in one tenant leaves Initialized
                // false and the loop goes on to the next tenant.
                Channel = channel;

                if (Channel != null)
                {
                    logger.Info($"Channel {Channel} was found in the tenant {tenantId}");

                    break;
                }

                logger.Info($"No channel {settings.channel} was found in the team {Team}");
            }
        }

        // Mentions are rebuilt on every call, so DefaultMentions is replaced rather than added to.
        // The order is channel, team, then users, one entry for each configured user, duplicates
        // included.
        var mentions = new List<TeamsIdentitySet>();

        // The channel mention is added only when a channel was resolved, and the team mention only
        // when a team was resolved, so a partly failed lookup still yields the mentions that can
        // be built.
        if (settings.mentionChannel && Channel != null)
        {
            mentions.Add(await teamsIdentities
                .GetIdentitySetAsync(mentionIdentityType.channel, Channel)
                .ConfigureAwait(false));
        }

        if (settings.mentionTeam && Team != null)
        {
            mentions.Add(await teamsIdentities
                .GetIdentitySetAsync(mentionIdentityType.team, Team)
                .ConfigureAwait(false));
        }

        if (settings.mentionUsers?.Any() == true)
        {
            foreach (var user in settings.mentionUsers)
            {
                mentions.Add(await teamsIdentities
                    .GetIdentitySetAsync(mentionIdentityType.user, user)
                    .ConfigureAwait(false));
            }
        }

        DefaultMentions = mentions;
    }

    /// <summary>
    /// The order of the checks sets which error the caller sees: empty settings first, then tenant,
    /// team, channel, access, and finally the archived flag.
    /// </summary>
    private async Task CheckAsync(IEnumerable<string> tenants)
    {
        if (string.IsNullOrEmpty(settings.team))
        {
            throw new NotFoundException(Errors.Alerts_TeamEmpty);
        }

        if (string.IsNullOrEmpty(settings.channel))
        {
            throw new NotFoundException(Errors.Alerts_ChannelEmpty);
        }

        // With no tenant setting the query is unfiltered, so an empty result means no tenants at
        // all; this gets a different message from a named tenant that did not match.
        if (!tenants.Any())
        {
            logger.Warn("Unable to find the tenant " + settings.tenant);

            if (string.IsNullOrEmpty(settings.tenant))
            {
                throw new NotFoundException(Errors.Alerts_TenantNotFound);
            }

            throw new NotFoundException(Errors.Alerts_TenantNameNotFound, settings.tenant);
        }

        // Lookups run only when nothing is resolved yet, so a cached Team and Channel are checked
        // again without a new lookup.
        if (!Initialized)
        {
            await InitAsync(tenants).ConfigureAwait(false);
        }

        if (Team == null)
        {
            throw new NotFoundException(Errors.Alerts_TeamNotFound, settings.team);
        }

        if (Channel == null)
        {
            throw new NotFoundException(Errors.Alerts_ChannelNotFound, settings.channel);
        }

        // The access check runs before the archived check, so a team that is both archived and
        // unreadable reports the permission error.
        await CheckChannelAccessAsync(Channel).ConfigureAwait(false);

        if (Team.Get<bool>("isArchived"))
        {
            throw new TeamArchivedException(Team.GetObjectName());
        }
    }

    /// <summary>
    /// Checks if the client and service account have access to the given channel.
    /// </summary>
    /// <param name="channel">Channel to check.</param>
    /// <exception cref="TeamsForbiddenException">Client or service account are missing channel permissions.</exception>
    public async Task CheckChannelAccessAsync(GraphObject? channel)
    {
        try
        {
            var msg = await GetChannelMessagAccessAsync(channel).ConfigureAwait(false);

            logger.Info("Channel messages accessed. Name: " + channel?.GetObjectName() + " Msg id: " + msg?.GetId());
        }
        catch (StatusCodeException ex) when (ex.StatusCode == HttpStatusCode.Forbidden)
        {
            // Only Forbidden is handled here; any other status code from the message request
            // reaches the caller unchanged.
            logger.Warn("Failed to access channel '" + channel.GetObjectName() + "' messages.", ex);

            // try the service account
            var svcAccount = await GetServiceAccountAsync().ConfigureAwait(false);

            // With no service account to name, the original Forbidden exception is rethrown with
            // its stack trace.
            if (svcAccount == null) throw;

            throw new TeamsForbiddenException(Team?.GetObjectName(), svcAccount.Get<string>("userPrincipalName") ?? svcAccount.GetObjectName(), ex);
        }
    }

    /// <summary>
    /// Executes a channel message request to determine if the client has messages permissions.
    /// </summary>
    /// <param name="channel">Channel to check.</param>
    /// <returns>A channel message or null.</returns>
    public async Task<GraphObject?> GetChannelMessagAccessAsync(GraphObject? channel)
    {
        try
        {
            logger.Info("Getting a channel message. Name: " + channel.GetObjectName());

            // Only the first message is fetched, because this call just proves read access; an
            // empty channel returns null without error.
            return await requestService.SearchFirstAsync(GraphPath.Build(channel.GetObjectPath(), "messages"))
                .ConfigureAwait(false);
        }
        catch (StatusCodeException ex) when (ex.StatusCode == HttpStatusCode.InternalServerError)
        {
            // fallback to message/delta in case member is not an owner
            logger.Info("Getting a channel message (delta). Name: " + channel.GetObjectName());

            // An InternalServerError on the messages endpoint is retried once on the delta
            // endpoint; a failure there reaches the caller.
            return await requestService.SearchFirstAsync(GraphPath.Build(channel.GetObjectPath(), "messages", "delta"))
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Gets the service account user object for sending notifications.
    /// </summary>
    public async Task<GraphObject?> GetServiceAccountAsync()
    {
        // The tenant comes from the resolved team, so without a Team the service account cannot be
        // found and null is returned.
        var tenantId = Team?.GetManagedSystemId();

        if (string.IsNullOrEmpty(tenantId)) return null;

        try
        {
            var cred = await credentialService.GetTenantCredentialAsync(tenantId, serviceType.azureAD).ConfigureAwait(false);

            if (cred?.Credential == null) return null;

            // When the credential name has no matching user, a bare object carrying only that name
            // is returned so the caller can still show it.
            var user = await identityLookup.LookupUserAsync(cred.Credential.name, tenantId).ConfigureAwait(false);
            if (user != null) return user;

            user = new GraphObject();
            user.SetObjectName(cred.Credential.name);
            return user;
        }
        catch (Exception ex)
        {
            // Any failure is logged and turned into null, so finding the service account never
            // hides the Forbidden error that led to this call.
            logger.Warn("Failed to get Teams service account", ex);
        }

        return null;
    }

    /// <summary>
    /// Gets the tenant id based on the connector setting.
    /// </summary>
    private async Task<IEnumerable<string>> GetTenantsAsync()
    {
        QueryOption[]? query = null;
        var tenantName = settings.tenant;

        // A null tenant setting searches all tenants. A GUID is matched on id and any other text
        // on name; an empty string is not a GUID, so it filters on an empty name.
        if (tenantName != null)
        {
            if (System.Guid.TryParse(tenantName, out _))
            {
                query = new[] { new FilterOption($"id eq '{UriHelper.EscapeValue(tenantName)}'") };
            }
            else
            {
                query = new[] { new FilterOption($"name eq '{UriHelper.EscapeValue(tenantName)}'") };
            }
        }

        // Only the id field is requested; the array is materialised so callers can enumerate it
        // more than once without repeating the request.
        return (await requestService.SearchAllAsync(GraphPath.Tenants, new[] { "id" }, query)
                .ConfigureAwait(false))
            .Select(t => t.GetId())
            .ToArray();
    }

    /// <summary>
    /// Creates a new team in the given tenant and with the given name.
    /// </summary>
    private async Task<GraphObject> CreateTeamAsync(string tenantId, string teamName)
    {
        // An existing Unified group with the same display name is reused, so repeated calls do not
        // create duplicate groups.
        var query = new QueryOption[] { new FilterOption($"(displayName eq '{UriHelper.EscapeValue(teamName)}') and (groupTypes/any(c:c eq 'Unified'))") };
        var unifiedGroup = await requestService
            .SearchFirstAsync(
                new[] { GraphPath.MsGraphTenants, tenantId, "groups" }, options: query
            )
            .ConfigureAwait(false);

        if (unifiedGroup == null)
        {
            unifiedGroup = new GraphObject();
            unifiedGroup.Set("displayName", teamName);
            unifiedGroup.Set("mailEnabled", true);
            unifiedGroup.Set("securityEnabled", false);
            // Spaces are removed because a mail nickname cannot hold them; for example "Ops
            // Alerts" becomes "OpsAlerts". Other characters are passed through as they are.
            unifiedGroup.Set("mailNickname", teamName.Replace(" ", string.Empty));
            unifiedGroup.Set("groupTypes", new[] { "Unified" });
            unifiedGroup.Set("visibility", "private");

            unifiedGroup = await requestService.CreateAsync(new[] { GraphPath.MsGraphTenants, tenantId, "groups" },
                unifiedGroup
                ).ConfigureAwait(false);

            logger.Info($"Unifed group {teamName} was created");
        }

        GraphObject team = new Team
        {
            memberSettings = new TeamMemberSettings(),
            guestSettings = new TeamGuestSettings
            {
                allowCreateUpdateChannels = false,
                allowDeleteChannels = false
            },
            messagingSettings = new TeamMessagingSettings
            {
                allowChannelMentions = true,
                allowTeamMentions = true,
                allowOwnerDeleteMessages = false,
                allowUserDeleteMessages = false,
                allowUserEditMessages = false
            },
            funSettings = new TeamFunSettings()
        };

        // The team is attached to the group through an update on the group's team path instead of
        // being created on its own.
        team = await requestService.UpdateAsync(
            new[] {
                GraphPath.MsGraphTenants, tenantId,
                "groups", unifiedGroup.GetId(), "team" }, team)
            .ConfigureAwait(false);

        logger.Info($"Team {team.GetId()} was created");

        return team;
    }

    /// <summary>
    /// Creates a new channel with the given name and in this teams id.
    /// </summary>
    private async Task<GraphObject> CreateChannelAsync(string tenantId, string teamId, string channelName)
    {
        var channel = new GraphObject();
        channel.Set("displayName", channelName);

        var channelsUri = GraphPath.Build(GraphPath.MsGraphTenants, tenantId, "teams", teamId, "channels");

        channel = await requestService.CreateAsync(channelsUri, channel)
            .ConfigureAwait(false);

        logger.Info($"Channel {channelName} was created");

        return channel;
    }
}
