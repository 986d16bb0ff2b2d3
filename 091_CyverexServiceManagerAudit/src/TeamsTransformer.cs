/*
 * Turns Microsoft Teams unified audit records into audit log events that target a team, a channel
 * or a user. Each event starts from the base class's generic event, which supplies the initiator
 * and source fields. ConvertEventsAsync sends Teams records through an operation whitelist and a
 * chain of operation checks, and sends anything else straight to the generic event. Channel and
 * team operations yield one event with a change type. Membership operations look the listed
 * members up through the identity lookup and yield a linked parent and child event for each member
 * found. Every helper builds a fresh generic event, so each one repeats the base class's initiator
 * lookup.
 */
using Cyverex.ServiceManager.Audit.Contracts;
using Cyverex.ServiceManager.Audit.Contracts.Unified;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts.Audit;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;

namespace Cyverex.ServiceManager.Audit;

public class TeamsTransformer : UnifiedLogTransformer
{
    private readonly IAuditIdentityLookup azureIdentityLookup;
    /// <summary>
    /// Operations this transformer handles. Lookups in this set ignore case, and any other Teams
    /// operation produces no events at all.
    /// </summary>
    private readonly HashSet<string> supportedOps = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    public TeamsTransformer(ILog logger, IAuditIdentityLookup azureIdentityLookup)
            : base(azureIdentityLookup, logger)
    {
        this.azureIdentityLookup = azureIdentityLookup;
        supportedOps.Add("ChannelAdded");
        supportedOps.Add("ChannelDeleted");
        supportedOps.Add("ChannelSettingChanged");
        supportedOps.Add("MemberAdded");
        supportedOps.Add("MemberRemoved");
        supportedOps.Add("MemberRoleChanged");
        supportedOps.Add("TeamSettingChanged");
        supportedOps.Add("TeamCreated");
        supportedOps.Add("TeamDeleted");
    }

    /// <summary>
    /// A Teams record yields zero, one or many events, and any other record type yields exactly one
    /// generic event. Exceptions from the identity lookups are not caught here and reach the
    /// caller.
    /// </summary>
    public override async Task<IEnumerable<auditLogEvent>> ConvertEventsAsync(UnifiedLogEvent nativeEvent)
    {
        var result = new List<auditLogEvent>();
        if (nativeEvent is TeamsLogEvent teamsEvent)
        {
            result.AddRange(await CreateTeamEventsAsync(teamsEvent));
        }
        else
        {
            result.Add(await CreateGenericEventAsync(nativeEvent));
        }

        return result;
    }

    /// <summary>
    /// This is the fallback when an operation has no dedicated handling. A channel guid takes
    /// precedence over a team guid, and both give a modified change. With neither guid, the event
    /// stays generic with change type none.
    /// </summary>
    private async Task<auditLogEvent> CreateGenericTeamsEventAsync(TeamsLogEvent nativeEvent)
    {
        if (nativeEvent.ChannelGuid != null)
        {
            return await CreateChannelEventAsync(nativeEvent, objectChangeType.modified);
        }

        if (nativeEvent.TeamGuid != null)
        {
            return await CreateTeamEventAsync(nativeEvent, objectChangeType.modified);
        }

        return await CreateGenericEventAsync(nativeEvent);
    }

    private async Task<IEnumerable<auditLogEvent>> CreateTeamEventsAsync(TeamsLogEvent nativeEvent)
    {
        if (supportedOps.Contains(nativeEvent.Operation) == false)
        {
            return Array.Empty<auditLogEvent>();
        }

        var result = new List<auditLogEvent>();
        if (nativeEvent.Operation == "ChannelAdded")
        {
            var changeType = objectChangeType.created;
            // A ChannelAdded record with any extra property whose value is "Channel Restore" is
            // reported as an undeleted channel rather than a created one.
            if (nativeEvent.ExtraProperties != null && nativeEvent.ExtraProperties.Any())
            {
                if (nativeEvent.ExtraProperties.Any(a=>a.Value == "Channel Restore"))
                {
                    changeType = objectChangeType.undeleted;
                }
            }

            result.Add(await CreateChannelEventAsync(nativeEvent, changeType));
        }
        else if (nativeEvent.Operation == "ChannelDeleted")
        {
            result.Add(await CreateChannelEventAsync(nativeEvent, objectChangeType.deleted));
        }
        else if (nativeEvent.Operation == "ChannelSettingChanged")
        {
            result.Add(await CreateChannelEventAsync(nativeEvent, objectChangeType.modified));
        }
        else if (nativeEvent.Operation == "TeamCreated")
        {
            result.Add(await CreateTeamEventAsync(nativeEvent, objectChangeType.created));
        }
        else if (nativeEvent.Operation == "TeamDeleted")
        {
            result.Add(await CreateTeamEventAsync(nativeEvent, objectChangeType.deleted));
        }
        else if (nativeEvent.Operation == "TeamSettingChanged")
        {
            result.Add(await CreateTeamEventAsync(nativeEvent, objectChangeType.modified));
        }
        else if (nativeEvent.Members != null && nativeEvent.Members.Any())
        {
            result.AddRange(await CreateMembershipEventsAsync(nativeEvent));
        }
        else
        {
            result.Add(await CreateGenericTeamsEventAsync(nativeEvent));
        }

        return result;
    }

    private async Task<auditLogEvent> CreateTeamEventAsync(TeamsLogEvent nativeEvent, objectChangeType changeType)
    {
        var result = await CreateGenericEventAsync(nativeEvent);
        result.targetType = "microsoft.graph.team";
        result.changeType = changeType;
        result.targetName = nativeEvent.TeamName;
        // AADGroupId is preferred over TeamGuid. If both are missing, the target id stays the
        // ObjectId that the generic event copied.
        result.targetId = this.GetTeamId(nativeEvent) ?? result.targetId;
        return result;
    }


    private async Task<auditLogEvent> CreateChannelEventAsync(TeamsLogEvent nativeEvent, objectChangeType changeType)
    {
        var result = await CreateGenericEventAsync(nativeEvent);
        result.targetType = "microsoft.graph.channel";
        result.changeType = changeType;
        // For example, team "Sales" and channel "General" give "Sales:General". With no team name,
        // only the channel name is used.
        result.targetName = nativeEvent.TeamName == null ? nativeEvent.ChannelName : (nativeEvent.TeamName + ":" + nativeEvent.ChannelName);
        result.targetId = nativeEvent.ChannelGuid ?? result.targetId;
        return result;
    }

    private async Task<IEnumerable<auditLogEvent>> CreateMembershipEventsAsync(TeamsLogEvent nativeEvent)
    {
        var result = new List<auditLogEvent>();
        // One filter covers every member by matching each escaped UPN against either the principal
        // name or the original id. For members a and b it reads userPrincipalName eq 'a' or
        // originalId eq 'a' or userPrincipalName eq 'b' or originalId eq 'b'.
        string filter = string.Join(" or ",
            nativeEvent.Members.Select(m => $"userPrincipalName eq '{UriHelper.EscapeValue(m.UPN)}' or originalId eq '{UriHelper.EscapeValue(m.UPN)}'"));

        var foundMembers = await azureIdentityLookup.ReadUserLastStatesAsync(filter,
             new[]
            {
                "originalId",
                "userPrincipalName"
            });

        // If the lookup finds nobody, a single unlinked generic Teams event is returned instead of
        // per-member pairs.
        if (foundMembers.Any() == false)
        {
            result.Add(await CreateGenericTeamsEventAsync(nativeEvent));
            return result;
        }


        foreach (var member in nativeEvent.Members)
        {
            // A found user matches a member by principal name, ignoring case, or else by original
            // id compared through IsIdEqual.
            var foundMember = foundMembers.FirstOrDefault(item =>
            {
                var mbrUpn = item.Get<string>("userPrincipalName");
                if (mbrUpn != null && mbrUpn.Equals(member.UPN, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                var mbrOid = item.GetOriginalId();
                return mbrOid != null && mbrOid.IsIdEqual(member.UPN);
            });

            // Members the lookup did not return produce no events, so the result is empty when no
            // found user matches any listed member.
            if (foundMember != null)
            {
                var parentEvent = await CreateGenericTeamsEventAsync(nativeEvent);
                string parentCategory = null;
                // The property recorded as modified depends on the parent. A channel target gets
                // "members", and anything else gets "owners", including a team or a plain generic
                // event.
                if (parentEvent.targetType == "microsoft.graph.channel")
                {
                    parentCategory = "members";
                }
                else
                {
                    parentCategory = "owners";
                }

                parentEvent.linkedTargetId = foundMember.GetOriginalId();
                parentEvent.modifiedProperties = new[] { parentCategory };
                result.Add(parentEvent);

                // The child event is built separately so that its target can differ from the
                // parent's. It points at the user and links back to the parent's team or channel
                // id, while the parent links forward to the user.
                var childEvent = await CreateGenericTeamsEventAsync(nativeEvent);
                childEvent.targetName = member.UPN ?? member.DisplayName;
                childEvent.targetId = foundMember.GetOriginalId();
                childEvent.targetType = "microsoft.graph.user";
                childEvent.linkedTargetId = parentEvent.targetId;
                result.Add(childEvent);
            }
        }

        return result;
    }

    private string GetTeamId(TeamsLogEvent nativeEvent)
    {
        // An empty AADGroupId counts as missing, so TeamGuid is used instead, and TeamGuid may
        // itself be null.
        if (string.IsNullOrEmpty(nativeEvent.AADGroupId) == false)
        {
            return nativeEvent.AADGroupId;
        }

        return nativeEvent.TeamGuid;
    }
}
