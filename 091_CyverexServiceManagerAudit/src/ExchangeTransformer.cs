/*
 * Turns Exchange admin audit records into one or more normalized audit log events. Each record is
 * first checked against an exclusion filter and turned into a generic event. Its cmdlet name then
 * picks a branch that resolves the affected mailbox, user, group or tenant through Exchange
 * identity lookups and fills in the target, change type and modified properties. Membership
 * cmdlets also add mirrored events, so the group and each affected member both record the change.
 * The private helpers share one pattern: read a cmdlet parameter by name without regard to case,
 * try one lookup and fall back to another, and apply the result with UpdateLogEvent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Audit.Contracts;
using Cyverex.ServiceManager.Audit.Contracts.Unified;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts.Audit;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Office365;
using log4net;

namespace Cyverex.ServiceManager.Audit;

/// <summary>
/// Handles only ExchangeAdminEvent input; the common identity lookup and the logger go to the base
/// class, and the Exchange-specific lookup and filter are kept here.
/// </summary>
public class ExchangeTransformer : UnifiedLogTransformer
{
    /// <summary>
    /// Resolves mailboxes, users, groups and recipients from cmdlet parameter values; every branch
    /// that names a target depends on it.
    /// </summary>
    private readonly IExchangeIdentityLookup exoIdentityLookup;
    /// <summary>
    /// Checked before any conversion work; an excluded event yields no audit events at all.
    /// </summary>
    private readonly IExchangeEventFilter exchangeEventFilter;

    public ExchangeTransformer(ILog logger, IExchangeEventFilter exchangeEventFilter,
        IExchangeIdentityLookup exoIdentityLookup, IAuditIdentityLookup commonIdentityLookup) :
        base(commonIdentityLookup, logger)
    {
        this.exoIdentityLookup = exoIdentityLookup;
        this.exchangeEventFilter = exchangeEventFilter;
    }

    /// <summary>
    /// Any other UnifiedLogEvent subtype gets an empty list rather than null, so callers can always
    /// enumerate the result.
    /// </summary>
    public override async Task<IEnumerable<auditLogEvent>> ConvertEventsAsync(UnifiedLogEvent nativeEvent)
    {
        var auditLog = new List<auditLogEvent>();
        if (nativeEvent is ExchangeAdminEvent)
            auditLog.AddRange(await CreateExchangeEventsAsync(nativeEvent as ExchangeAdminEvent));
        return auditLog;
    }

    /// <summary>
    /// Returns the main event, plus one event per affected group member for membership cmdlets; the
    /// shared logEvent is changed step by step, so the branch order and the final fallbacks matter.
    /// </summary>
    private async Task<IEnumerable<auditLogEvent>> CreateExchangeEventsAsync(ExchangeAdminEvent nativeEvent)
    {
        if (exchangeEventFilter.IsExcluded(nativeEvent))
        {
            logger.Debug($"Excluded event: {nativeEvent}");
            return Array.Empty<auditLogEvent>();
        }

        var logEvents = new List<auditLogEvent>();
        var logEvent = await CreateGenericEventAsync(nativeEvent);
        // The UPN lookup runs only when the initiator id is missing or not a GUID and the name
        // looks like an address; when the lookup finds nothing the existing id is kept.
        if (string.IsNullOrEmpty(logEvent.initiatorId) || !Guid.TryParse(logEvent.initiatorId, out var _))
            if (logEvent.initiatorName?.Contains("@") == true)
            {
                var user = await exoIdentityLookup.LookupUserByUpnAsync(logEvent.initiatorName, logEvent.sourceId);
                logEvent.initiatorId = user?.GetOriginalId() ?? logEvent.initiatorId;
            }

        // The raw parameters are copied as name/value pairs only when at least one exists, so
        // additionalDetails is left untouched for parameterless cmdlets.
        if (nativeEvent.Parameters != null && nativeEvent.Parameters.Any())
            logEvent.additionalDetails = nativeEvent.Parameters.Select(item => new keyValuePair
                {
                    name = item.Name,
                    value = item.Value
                }
            ).ToArray();
        // Default modified properties come from parameter names; branches below may replace them
        // outright or extend them through AddModifiedProps.
        logEvent.modifiedProperties = GetModifiedProps(nativeEvent);

        // The group gets an event with modifiedProperties "members" linked to the member, and a
        // clone records "memberOf" on the member and links back to the group.
        if (IsCmdlet(nativeEvent, "Add-DistributionGroupMember") ||
            IsCmdlet(nativeEvent, "Remove-DistributionGroupMember"))
        {
            var memberParam = GetCmdParam(nativeEvent, "Member");

            //Changed group
            var targetObject = await exoIdentityLookup.LookupGroupAsync(nativeEvent.OrganizationId,
                nativeEvent.OrganizationName, nativeEvent.ObjectId, GetCmdParam(nativeEvent, "Identity"));

            UpdateLogEvent(logEvent, nativeEvent, targetObject, "microsoft.graph.group");
            logEvent.modifiedProperties = new[] { "members" };

            //Changed member
            var member = await exoIdentityLookup.LookupRecipientAsync(nativeEvent.OrganizationId,
                nativeEvent.OrganizationName, memberParam);
            TraceTarget(nativeEvent, member);
            logEvent.linkedTargetId = member?.GetOriginalId();

            // The clone is taken after the group's target and linkedTargetId are set, and then its
            // target fields are overwritten with the member's; an unresolved member falls back to
            // the raw Member parameter text.
            var membersEvent = logEvent.Clone<auditLogEvent>();
            membersEvent.modifiedProperties = new[] { "memberOf" };
            membersEvent.targetId = member?.GetOriginalId() ?? memberParam;
            membersEvent.targetName = member?.GetObjectName() ?? memberParam;
            membersEvent.targetType = member?.GetObjectType();
            membersEvent.linkedTargetId = logEvent.targetId;
            logEvents.Add(membersEvent);
        }
        else if (IsCmdlet(nativeEvent, "Update-DistributionGroupMember"))
        {
            // The Members parameter holds a semicolon-separated list; LookupMembersAsync fans it
            // out into group and member events.
            var members = GetCmdParam(nativeEvent, "Members");

            //Changed group
            var targetObject = await exoIdentityLookup.LookupGroupAsync(nativeEvent.OrganizationId,
                nativeEvent.OrganizationName, nativeEvent.ObjectId, GetCmdParam(nativeEvent, "Identity"));

            UpdateLogEvent(logEvent, nativeEvent, targetObject, "microsoft.graph.group");
            logEvent.modifiedProperties = new[] { "members" };

            var memberLogs = await LookupMembersAsync(logEvent, nativeEvent, members, new[] { "memberOf" });
            logEvents.AddRange(memberLogs);
        }
        else if (IsAnyCmdlet(nativeEvent, "Set-Mailbox", "Set-CASMailbox", "Set-UMMailbox", "Set-CalendarProcessing"))
        {
            var targetObject = await LookupMailboxTargetAsync(nativeEvent);
            UpdateLogEvent(logEvent, nativeEvent, targetObject, "microsoft.exo.mailbox");
        }
        else if (IsAnyCmdlet(nativeEvent, "Disable-Mailbox", "Enable-Mailbox"))
        {
            var targetObject = await LookupMailboxTargetAsync(nativeEvent);
            // Archive changes touch extra mailbox attributes, so they are added to whatever the
            // parameters already produced.
            if (HasCmdParam(nativeEvent, "Archive"))
                AddModifiedProps(logEvent, "archiveName", "archiveState", "archiveStatus", "archiveGuid");
            UpdateLogEvent(logEvent, nativeEvent, targetObject, "microsoft.exo.mailbox");
        }
        else if (IsAnyCmdlet(nativeEvent, "Disable-UMMailbox", "Enable-UMMailbox"))
        {
            var targetObject = await LookupMailboxTargetAsync(nativeEvent);
            AddModifiedProps(logEvent, "uMEnabled", "uMMailboxPolicy");
            UpdateLogEvent(logEvent, nativeEvent, targetObject, "microsoft.exo.mailbox");
        }
        else if (IsAnyCmdlet(nativeEvent, "Remove-MailboxPermission", "Add-MailboxPermission"))
        {
            var targetObject = await LookupMailboxTargetAsync(nativeEvent);
            UpdateLogEvent(logEvent, nativeEvent, targetObject, "microsoft.exo.mailbox");
            AddModifiedProps(logEvent, "fullAccessPermissions", "otherMailboxPermissions");
        }
        else if (IsAnyCmdlet(nativeEvent, "Remove-RecipientPermission", "Add-RecipientPermission"))
        {
            var targetObject = await LookupMailboxTargetAsync(nativeEvent);
            UpdateLogEvent(logEvent, nativeEvent, targetObject, "microsoft.exo.mailbox");
            AddModifiedProps(logEvent, "sendAsPermissions");
        }
        else if (IsAnyCmdlet(nativeEvent, "Set-User", "Set-MailUser"))
        {
            var targetObject = await LookupUserTargetAsync(nativeEvent, false);
            UpdateLogEvent(logEvent, nativeEvent, targetObject, "microsoft.graph.user");
        }
        else if (IsAnyCmdlet(nativeEvent, "Remove-MailUser"))
        {
            var targetObject = await LookupUserTargetAsync(nativeEvent, true);
            UpdateLogEvent(logEvent, nativeEvent, targetObject, "microsoft.graph.user", objectChangeType.deleted);
        }
        else if (IsAnyCmdlet(nativeEvent, "New-MailUser"))
        {
            // The keys array is built but not read in this branch; the lookups below use Identity
            // and ObjectId.
            var keys = GetCmdParams(nativeEvent, "UserPrincipalName", "ExternalEmailAddress", "PrimarySmtpAddress",
                "WindowsLiveId", "MicrosoftOnlineServicesID");

            //Target changes
            var targetObject = await exoIdentityLookup.LookupUserAsync(nativeEvent.OrganizationId, false,
                nativeEvent.OrganizationName, GetCmdParam(nativeEvent, "Identity"), nativeEvent.ObjectId);
            // Falls back to a mailbox lookup when no user matches the Identity parameter.
            if (targetObject == null)
                targetObject = await exoIdentityLookup.LookupMailboxAsync(nativeEvent.OrganizationId, false,
                    GetCmdParam(nativeEvent, "Identity"));

            UpdateLogEvent(logEvent, nativeEvent, targetObject, "microsoft.graph.user", objectChangeType.created);
        }
        else if (IsAnyCmdlet(nativeEvent, "Set-UnifiedGroup", "Set-DistributionGroup", "Set-Group",
                     "Set-DynamicDistributionGroup"))
        {
            //Target changes
            var targetObject = await exoIdentityLookup.LookupGroupAsync(nativeEvent.OrganizationId,
                nativeEvent.OrganizationName, nativeEvent.ObjectId, GetCmdParam(nativeEvent, "PrimarySmtpAddress"),
                GetCmdParam(nativeEvent, "Identity"));

            UpdateLogEvent(logEvent, nativeEvent, targetObject, "microsoft.graph.group");
        }
        else if (IsCmdlet(nativeEvent, "New-DistributionGroup") || IsCmdlet(nativeEvent, "New-DynamicDistributionGroup")
                )
        {
            var memberParam = GetCmdParam(nativeEvent, "PrimarySmtpAddress");

            //Target group
            var targetObject = await exoIdentityLookup.LookupGroupAsync(nativeEvent.OrganizationId,
                nativeEvent.OrganizationName, memberParam,
                GetCmdParam(nativeEvent, "Name"), GetCmdParam(nativeEvent, "DisplayName"));
            TraceTarget(nativeEvent, targetObject);
            logEvent.changeType = objectChangeType.created;
            // Name fallback order: resolved object, then DisplayName, PrimarySmtpAddress and Alias
            // parameters.
            logEvent.targetName = targetObject?.GetObjectName() ?? GetCmdParam(nativeEvent, "DisplayName") ??
                memberParam ?? GetCmdParam(nativeEvent, "Alias");
            logEvent.targetType = "microsoft.graph.group";
            logEvent.targetId = targetObject?.GetOriginalId() ?? logEvent.targetId;

            //Target members
            var members = GetCmdParam(nativeEvent, "Members");
            if (!string.IsNullOrEmpty(members))
            {
                // Membership events are built from a clone marked as modified, so the group's own
                // event keeps its created change type and is added at the end.
                var memberStub = logEvent.Clone<auditLogEvent>();
                memberStub.modifiedProperties = new[] { "members" };
                memberStub.changeType = objectChangeType.modified;
                var memberLogs = await LookupMembersAsync(memberStub, nativeEvent, members, new[] { "memberOf" });
                logEvents.AddRange(memberLogs);
            }
        }
        else if (IsCmdlet(nativeEvent, "Remove-DistributionGroup") || IsCmdlet(nativeEvent, "Remove-UnifiedGroup"))
        {
            //Target group
            var targetObject = await exoIdentityLookup.LookupGroupAsync(nativeEvent.OrganizationId,
                nativeEvent.OrganizationName, nativeEvent.ObjectId, GetCmdParam(nativeEvent, "Identity"));

            TraceTarget(nativeEvent, targetObject);
            logEvent.changeType = objectChangeType.deleted;
            // After the group is deleted the lookup may fail, so the name falls back to the raw
            // ObjectId and then DisplayName.
            logEvent.targetName = targetObject?.GetObjectName() ?? nativeEvent.ObjectId ??
                GetCmdParam(nativeEvent, "DisplayName");
            logEvent.targetType = "microsoft.graph.group";
            logEvent.targetId = targetObject?.GetOriginalId() ?? logEvent.targetId;
        }
        else if (IsCmdlet(nativeEvent, "Remove-UnifiedGroupLinks") || IsCmdlet(nativeEvent, "Add-UnifiedGroupLinks"))
        {
            //Target group
            var targetObject = await exoIdentityLookup.LookupGroupAsync(nativeEvent.OrganizationId,
                nativeEvent.OrganizationName, nativeEvent.ObjectId, GetCmdParam(nativeEvent, "Identity"));

            UpdateLogEvent(logEvent, nativeEvent, targetObject, "microsoft.graph.group");

            //Modified member list
            var linkType = GetCmdParam(nativeEvent, "LinkType");
            // LinkType names the changed link list and becomes the sole modified property; only
            // the value "Members" (exact case) makes member events carry "memberOf", and any other
            // value leaves their modifiedProperties null.
            logEvent.modifiedProperties = new[] { linkType };

            var members = GetCmdParam(nativeEvent, "Links");
            var memberLogs = await LookupMembersAsync(logEvent, nativeEvent, members,
                linkType == "Members" ? new[] { "memberOf" } : null);
            logEvents.AddRange(memberLogs);
        }
        else if (IsCmdlet(nativeEvent, "New-Mailbox"))
        {
            var keys = GetCmdParams(nativeEvent, "UserPrincipalName", "Name", "PrimarySmtpAddress", "WindowsLiveId",
                "MicrosoftOnlineServicesID");

            //Target changes
            GraphObject targetObject = null;
            // A mailbox created from an inactive mailbox is looked up among live mailboxes first;
            // then ordinary mailboxes and users are tried, each only while nothing has been found.
            if (GetCmdParam(nativeEvent, "InactiveMailbox") != null)
                targetObject = await exoIdentityLookup.LookupLiveMailboxAsync(nativeEvent.OrganizationId, keys);
            if (targetObject == null)
                targetObject = await exoIdentityLookup.LookupMailboxAsync(nativeEvent.OrganizationId, false, keys);
            if (targetObject == null)
                targetObject = await exoIdentityLookup.LookupUserAsync(nativeEvent.OrganizationId, false,
                    nativeEvent.OrganizationName, keys);

            TraceTarget(nativeEvent, targetObject);
            logEvent.changeType = objectChangeType.created;
            // The UserPrincipalName parameter wins over the looked-up name here, unlike
            // UpdateLogEvent, which prefers the resolved object.
            logEvent.targetName = GetCmdParam(nativeEvent, "UserPrincipalName") ?? targetObject?.GetObjectName() ??
                nativeEvent.ObjectId;
            logEvent.targetType = "microsoft.exo.mailbox";
            logEvent.targetId = targetObject?.GetOriginalId() ?? logEvent.targetId;
        }
        else if (IsAnyCmdlet(nativeEvent, "Undo-SoftDeletedMailbox"))
        {
            var targetObject = await exoIdentityLookup.LookupMailboxAsync(nativeEvent.OrganizationId, false,
                GetCmdParam(nativeEvent, "SoftDeletedObject"), GetCmdParam(nativeEvent, "WindowsLiveID"));

            if (targetObject == null)
                targetObject = await exoIdentityLookup.LookupUserAsync(nativeEvent.OrganizationId, false,
                    nativeEvent.OrganizationName,
                    GetCmdParam(nativeEvent, "WindowsLiveID"), GetCmdParam(nativeEvent, "Name"));

            UpdateLogEvent(logEvent, nativeEvent, targetObject, "microsoft.exo.mailbox", objectChangeType.undeleted);
        }
        else if (IsAnyCmdlet(nativeEvent, "Remove-Mailbox"))
        {
            var targetObject = await LookupMailboxTargetAsync(nativeEvent);
            UpdateLogEvent(logEvent, nativeEvent, targetObject, "microsoft.exo.mailbox", objectChangeType.deleted);
        }
        else if (IsAnyCmdlet(nativeEvent, "Set-AdminAuditLogConfig"))
        {
            // The audit configuration belongs to the tenant, so the target is built from the
            // organization fields instead of being looked up.
            var targetObject = new msGraphTenant
            {
                objectName = nativeEvent.OrganizationName,
                id = nativeEvent.OrganizationId.ToString(),
                originalId = nativeEvent.OrganizationId.ToString()
            };

            // When the parameter-derived properties include unifiedAuditLogIngestionEnabled,
            // unifiedAuditLogEnabled is added as well.
            if (logEvent.modifiedProperties?.Contains("unifiedAuditLogIngestionEnabled") ?? false)
                AddModifiedProps(logEvent, "unifiedAuditLogEnabled");

            UpdateLogEvent(logEvent, nativeEvent, targetObject, "microsoft.graph.msGraphTenant");
        }
        else
        {
            // The event is still emitted below with its generic details, only without target
            // information from this class.
            logger.Warn($"Unhandled Exchange event cmdlet: {nativeEvent}");
        }

        // Keeps events from having an id but a blank name; for example an unresolved group with
        // targetId "abc" ends up named "abc".
        if (string.IsNullOrEmpty(logEvent.targetName) && !string.IsNullOrEmpty(logEvent.targetId))
            logEvent.targetName = logEvent.targetId;

        // Membership handling may already have added the main event itself as the first group-side
        // entry, so this check avoids adding it twice.
        if (!logEvents.Contains(logEvent))
        {
            // A default change type means no branch set one, usually the unhandled-cmdlet path; it
            // is logged but the event is kept.
            if (logEvent.changeType == default(objectChangeType))
                logger.Info($"Undefined change type. Exchange event cmdlet: {nativeEvent}");
            logEvents.Add(logEvent);
        }

        return logEvents;
    }

    /// <summary>
    /// Applies a resolved target; when the target is null the name falls back to the native
    /// ObjectId and the id keeps whatever the event already had.
    /// </summary>
    private void UpdateLogEvent(auditLogEvent logEvent, ExchangeAdminEvent nativeEvent, GraphObject target,
        string targetType = "microsoft.exo.mailbox", objectChangeType changeType = objectChangeType.modified)
    {
        TraceTarget(nativeEvent, target);
        logEvent.changeType = changeType;
        logEvent.targetName = target?.GetObjectName() ?? nativeEvent.ObjectId;
        logEvent.targetType = targetType;
        logEvent.targetId = target?.GetOriginalId() ?? logEvent.targetId;
    }

    /// <summary>
    /// Looks up each member and emits a pair per member found: the group event linked to that
    /// member, and a clone targeting the member linked back to the group.
    /// </summary>
    private async Task<IEnumerable<auditLogEvent>> LookupMembersAsync(auditLogEvent mainEvent,
        ExchangeAdminEvent nativeEvent, string members, string[] memberModifiedAttrs)
    {
        // An empty string returns just the main event, while null falls through and returns an
        // empty list, since the split and the loop are skipped.
        if (members == string.Empty) return new[] { mainEvent };

        var result = new List<auditLogEvent>();
        // Entries are trimmed, so "a@x; b@x" gives "a@x" and "b@x"; a non-null string always
        // splits into at least one entry.
        var memberList = members?.Split(';').Select(item => item.Trim());
        if (memberList != null && memberList.Any())
        {
            // The first pair reuses mainEvent itself, which is what lets the caller's Contains
            // check see it; later pairs work on fresh clones.
            var eventStub = mainEvent;
            foreach (var changedMember in memberList)
            {
                //Changed member
                var member = await exoIdentityLookup.LookupRecipientAsync(nativeEvent.OrganizationId,
                    nativeEvent.OrganizationName, changedMember);
                TraceTarget(nativeEvent, member);
                // Members that resolve to nothing are skipped entirely, so an all-unknown list
                // gives an empty result and the caller adds the main event alone.
                if (member != null)
                {
                    //Attach member to group
                    eventStub.linkedTargetId = member?.GetOriginalId();
                    result.Add(eventStub);

                    //Attach group to member
                    var memberEvent = mainEvent.Clone<auditLogEvent>();
                    memberEvent.modifiedProperties = memberModifiedAttrs;
                    memberEvent.targetId = member?.GetOriginalId() ?? changedMember;
                    memberEvent.targetName = member?.GetObjectName() ?? changedMember;
                    memberEvent.targetType = member?.GetObjectType();
                    // Uses the group event's targetId, so every member event points back to the
                    // same group.
                    memberEvent.linkedTargetId = eventStub.targetId;
                    result.Add(memberEvent);

                    //Reset temporary variables
                    eventStub = mainEvent.Clone<auditLogEvent>();
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Returns null when there are no parameters, otherwise a distinct set of names without
    /// Identity and Confirm; three Exchange names also add a directory-style alias alongside their
    /// Camelize output.
    /// </summary>
    private string[] GetModifiedProps(ExchangeAdminEvent nativeEvent)
    {
        if (nativeEvent.Parameters == null) return null;
        var paramNames = new HashSet<string>();
        foreach (var param in nativeEvent.Parameters)
            if (!param.Name.Equals("identity", StringComparison.OrdinalIgnoreCase) &&
                !param.Name.Equals("confirm", StringComparison.OrdinalIgnoreCase))
            {
                // For example, EmailAddresses yields both "proxyAddresses" and the Camelize result
                // of "EmailAddresses".
                if (param.Name.Equals("emailAddresses", StringComparison.OrdinalIgnoreCase))
                    paramNames.Add("proxyAddresses");
                if (param.Name.Equals("primarySmtpAddress", StringComparison.OrdinalIgnoreCase))
                    paramNames.Add("mail");
                if (param.Name.Equals("grantSendOnBehalfTo", StringComparison.OrdinalIgnoreCase))
                    paramNames.Add("sendOnBehalfPermissions");
                paramNames.Add(param.Name.Camelize());
            }

        return paramNames.ToArray();
    }

    /// <summary>
    /// Only non-null parameter values are passed on, so the lookup never receives null keys; names
    /// absent from the event are dropped.
    /// </summary>
    private async Task<GraphObject> LookupGroupCmdParamKeysAsync(ExchangeAdminEvent nativeEvent, params string[] names)
    {
        var keys = names.Select(item => GetCmdParam(nativeEvent, item)).Where(item => item != null).ToArray();
        return await exoIdentityLookup.LookupGroupAsync(nativeEvent.OrganizationId,
            nativeEvent.OrganizationName, keys);
    }

    /// <summary>
    /// Tries the mailbox first, then the user, with the same keys.
    /// </summary>
    private async Task<GraphObject> LookupMailboxTargetAsync(ExchangeAdminEvent nativeEvent)
    {
        var identity = GetCmdParam(nativeEvent, "Identity");
        var objectId = nativeEvent.ObjectId;
        // An ObjectId under the soft-deleted container switches both lookups to deleted objects
        // and is dropped as a key, leaving only Identity.
        var deleted = objectId?.StartsWith("Soft Deleted Objects") ?? false;
        if (deleted) objectId = null;
        var targetObject = await exoIdentityLookup.LookupMailboxAsync(nativeEvent.OrganizationId, deleted, identity,
            objectId);
        if (targetObject == null)
            targetObject = await exoIdentityLookup.LookupUserAsync(nativeEvent.OrganizationId, deleted,
                nativeEvent.OrganizationName, identity, objectId);
        return targetObject;
    }

    /// <summary>
    /// Reverses the order of LookupMailboxTargetAsync: the user first, then the mailbox by Identity
    /// alone; the caller decides whether deleted objects are searched.
    /// </summary>
    private async Task<GraphObject> LookupUserTargetAsync(ExchangeAdminEvent nativeEvent, bool deleted)
    {
        var targetObject = await exoIdentityLookup.LookupUserAsync(nativeEvent.OrganizationId, deleted,
            nativeEvent.OrganizationName, GetCmdParam(nativeEvent, "Identity"), nativeEvent.ObjectId);
        if (targetObject == null)
            targetObject = await exoIdentityLookup.LookupMailboxAsync(nativeEvent.OrganizationId, deleted,
                GetCmdParam(nativeEvent, "Identity"));
        return targetObject;
    }

    /// <summary>
    /// The comparison rule is whatever the Is extension applies between the given name and the
    /// event's Operation.
    /// </summary>
    private static bool IsCmdlet(ExchangeAdminEvent nativeEvent, string cmdlet)
    {
        return cmdlet.Is(nativeEvent.Operation);
    }

    /// <summary>
    /// True if any listed name matches; an empty list gives false.
    /// </summary>
    private static bool IsAnyCmdlet(ExchangeAdminEvent nativeEvent, params string[] cmdlets)
    {
        return cmdlets.Any(name => IsCmdlet(nativeEvent, name));
    }

    /// <summary>
    /// Matches names without regard to case; null Parameters gives false instead of throwing.
    /// </summary>
    private static bool HasCmdParam(ExchangeAdminEvent nativeEvent, string param)
    {
        return nativeEvent.Parameters?.Any(item => param.Equals(item.Name, StringComparison.OrdinalIgnoreCase)) == true;
    }

    /// <summary>
    /// Replaces a null or empty list outright; otherwise it appends and removes duplicates, so
    /// ["a"] plus "b","a" gives "a","b".
    /// </summary>
    private static void AddModifiedProps(auditLogEvent logEvent, params string[] names)
    {
        if (logEvent.modifiedProperties?.Any() != true)
        {
            logEvent.modifiedProperties = names;
            return;
        }

        // Duplicates are removed with the default string comparer, which is case-sensitive.
        logEvent.modifiedProperties =
            logEvent.GetModifiedProps().Concat(names).Distinct().ToArray();
    }

    /// <summary>
    /// Takes the first parameter whose name matches without regard to case; it returns null both
    /// when the parameter is absent and when its value is null.
    /// </summary>
    private static string GetCmdParam(ExchangeAdminEvent nativeEvent, string param)
    {
        return nativeEvent.Parameters?.FirstOrDefault(item => param.Equals(item.Name, StringComparison.OrdinalIgnoreCase))
            ?.Value;
    }

    /// <summary>
    /// Keeps the order of the requested names and leaves out every null value, so the array can be
    /// shorter than names.
    /// </summary>
    private static string[] GetCmdParams(ExchangeAdminEvent nativeEvent, params string[] names)
    {
        var result = new List<string>();
        foreach (var name in names)
        {
            var value = GetCmdParam(nativeEvent, name);
            if (value != null)
                result.Add(value);
        }

        return result.ToArray();
    }

    /// <summary>
    /// Logs only at debug level, recording whether a cmdlet's target was resolved; it never changes
    /// the event.
    /// </summary>
    private void TraceTarget(ExchangeAdminEvent nativeEvent, GraphObject target)
    {
        if (target != null)
            logger.Debug($"Exchange cmdlet {nativeEvent.Operation} target {target}");
        else
            logger.Debug($"No Exchange cmdlet {nativeEvent.Operation} target");
    }
}
