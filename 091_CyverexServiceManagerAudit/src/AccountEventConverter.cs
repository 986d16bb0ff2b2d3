/*
 * Turns Windows event-log records about account lockouts, unlocks, password changes and group or
 * account changes into audit log events. GetEventIds and GetCollectionFilter use the ids in
 * eventMap to build an XPath-style query for event collection. ConvertEventsAsync maps each raw
 * event to a typed AccountEventBase through eventMap and resolves the initiator and target SIDs
 * with a cached lookup. It then fills an auditLogEvent, choosing the modified attribute names from
 * the event operation. When one event fails to convert, the error is logged and the rest of the
 * batch is still processed.
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts.Constants;
using Cyverex.ServiceManager.Audit.Contracts;
using Cyverex.ServiceManager.Audit.Converters.WindowsEventLog;
using Cyverex.ServiceManager.Audit.Extensions;
using Cyverex.ServiceManager.Cache.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Audit;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using MoreLinq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Audit
{
    /// <summary>
    /// Implements IWindowsLogConverter; the events it handles are exactly the keys of the static
    /// eventMap.
    /// </summary>
    public class AccountEventConverter : IWindowsLogConverter
    {
        /// <summary>
        /// Gets the supported event ids.
        /// </summary>
        public IEnumerable<long> GetEventIds()
        {
            // Returns the key collection of the static map; the keys are EventOperation values
            // cast to long.
            return eventMap.Keys;
        }

        public string GetCollectionFilter(IEnumerable<long> eventIds)
        {
            // Only ids that are both requested and present in eventMap are kept; if none remain
            // the method returns null rather than an empty string, e.g. passing { 1 } yields null.
            var supported = GetEventIds().Intersect(eventIds).Distinct();

            if (!supported.Any()) return null;

            List<string> query = new();

            // These ids are matched on EventID alone, with no condition on who raised the event.
            var strs = supported.Where(a => a == 4740 || a == 4767 || a == 4625 || a == 4724 || a == 4723);

            if (strs.Any())
            {
                // For ids 4740 and 4625 this yields "(System[(EventID = 4740 or EventID =
                // 4625)])".
                query.Add($"(System[({string.Join(" or ", strs.Select(a => $"EventID = {a}"))})])");
            }

            // These ids are collected only when the SubjectUserSid data field equals S-1-5-7, so
            // the same ids raised by any other subject are left out of the query.
            var aBrs = supported.Where(a => a == 4780 || a == 4738 || a == 4735 || a == 4737);

            if (aBrs.Any())
            {
                query.Add($"(System[({string.Join(" or ", aBrs.Select(a => $"EventID = {a}"))})] and EventData[Data[@Name = 'SubjectUserSid'] = 'S-1-5-7'])");
            }

            // The two clauses are OR-ed together; when only one group has ids, the result is just
            // that clause.
            return string.Join(" or ", query);
        }

        /// <summary>
        /// Converts the specified native events.
        /// </summary>
        /// <param name="events">The native events.</param>
        public async Task<IEnumerable<auditLogEvent>> ConvertEventsAsync(IEnumerable<Cyverex.ServiceManager.Audit.Converters.WindowsEventLog.Event> events, GraphObject machine)
        {
            // An event whose id is not in eventMap, or whose instance is not an AccountEventBase,
            // becomes null and is dropped here.
            var nativeEvents = events.Select(a => CreateEventInstance(a)).Where(a => a != null).ToArray();

            List<auditLogEvent> list = new();

            // Events whose initiator SID satisfies IsNullSid are skipped and produce no audit
            // entry.
            foreach (var nativeEvent in nativeEvents.Where(a => !a.InitiatorSid.IsNullSid()))
            {
                try
                {
                    string initiatorName = null;
                    var sid = nativeEvent.InitiatorSid;

                    // A local-system or anonymous initiator is replaced by the machine itself: its
                    // computerSid becomes the initiator id and its name is preferred as the
                    // initiator name.
                    if (sid.IsLocalSystem() || sid.IsAnonymous())
                    {
                        sid = machine.Get<string>("computerSid");
                        initiatorName = machine.GetName();
                    }

                    // A failed lookup returns null, so the type fields below fall back to
                    // microsoft.ad.user.
                    var target = await LookupSidAsync(machine.GetManagedSystemId(), nativeEvent.TargetSid, nativeEvent.TargetName);
                    var initiator = await LookupSidAsync(machine.GetManagedSystemId(), sid, nativeEvent.InitiatorName);

                    // initiatorName prefers the machine name set above, then the name in the
                    // event, then the looked-up name; targetName prefers the looked-up name over
                    // the event value.
                    list.Add(new auditLogEvent
                    {
                        category = nativeEvent.Category,
                        recordType = 2000,
                        managedSystemId = machine.GetManagedSystemId(),
                        sourceId = machine.GetInvocationId(),
                        sourceName = nativeEvent.MachineName,
                        activityDateTime = nativeEvent.GeneratedDateTime,
                        operation = ((EventOperation)nativeEvent.EventId).ToString(),
                        correlationId = nativeEvent.LogonId.ToString(),
                        originalId = nativeEvent.EventRecordId.ToString(),
                        initiatorId = sid,
                        initiatorName = FirstNonEmpty(new[] { initiatorName, nativeEvent.InitiatorName, initiator?.GetName() }),
                        initiatorType = initiator?.GetObjectType() ?? "microsoft.ad.user",
                        targetId = target?.GetId(),
                        targetName = FirstNonEmpty(new[] { target?.GetName() , nativeEvent.TargetName }),
                        targetType = target?.GetObjectType() ?? "microsoft.ad.user",
                        changeType = objectChangeType.modified,
                        modifiedProperties = GetModifiedProperties(nativeEvent),
                        activityDisplayName = GetActivityByEventId(((EventOperation)nativeEvent.EventId)),
                        additionalDetails = nativeEvent.Properties.ToArray()
                    });
                }
                catch (Exception ex)
                {
                    // A failure in one event is logged and the loop moves on, so the returned list
                    // can hold fewer entries than the input.
                    logger.Error($"Failed to convert event {nativeEvent.EventId} : {nativeEvent.EventRecordId}", ex);
                }
            }


            return list;
        }

        private AccountEventBase CreateEventInstance(Event @event)
        {
            // A null type is treated as unsupported; the cast yields null when the created
            // instance is not an AccountEventBase.
            if (eventMap.TryGetValue(@event.System.EventID, out var type) && type != default)
                return @event.CreateEventInstance(type) as AccountEventBase;

            return default;
        }

        /// <summary>
        /// Picks the attribute names to report as modified according to the event operation; an id
        /// outside the listed cases gets an empty array.
        /// </summary>
        private string[] GetModifiedProperties(AccountEventBase nativeEvent)
        {
            switch ((EventOperation)nativeEvent.EventId)
            {
                case EventOperation.Unlock:
                case EventOperation.LogonFailed:
                case EventOperation.Lock:
                    return LockoutTime;

                case EventOperation.PasswordChange:
                case EventOperation.PasswordReset:
                    return PwdLastSet;

                case EventOperation.AdministrativeGroupChanged:
                    return SDProps;

                case EventOperation.UserAccountChanged:
                case EventOperation.GroupDeleted:
                case EventOperation.SecurityLocalGroupChanged:
                case EventOperation.SecurityGlobalGroupChanged:
                    // For account and group changes, each event property whose name is a propMap
                    // key is translated to its directory attribute name, and unknown names are
                    // dropped. Duplicates are kept; for example, OldUacValue and NewUacValue each
                    // yield userAccountControl.
                    var output = Array.Empty<string>();

                    if (nativeEvent.Properties.Any())
                    {
                        output = nativeEvent.Properties
                            .Select(a =>
                            {
                                if(!propMap.TryGetValue(a.name, out var prop))
                                    return null;

                                return prop;
                            })
                            .Where(a => a != null).ToArray();
                    }

                    // When no property maps to an attribute, the security-descriptor list is
                    // reported instead of an empty array.
                    if (!output.Any())
                        return SDProps;

                    return output;
            }

            return Array.Empty<string>();
        }

        /// <summary>
        /// These arrays are returned as they are, so every event of the same kind shares the same
        /// array instance.
        /// </summary>
        private readonly string[] LockoutTime = new[] { "lockoutTime" };
        private readonly string[] PwdLastSet = new[] { "pwdLastSet" };
        private readonly string[] SDProps = new[] { "adminCount", "nTSecurityDescriptor", "securityDescriptorAccessPermissions" };
        /// <summary>
        /// Maps event property names, written as UserAccount member names, to directory attribute
        /// names; keys are compared with the default case-sensitive comparer.
        /// </summary>
        private static Dictionary<string, string> propMap = new()
        {
            { nameof(UserAccount.SamAccountName), nameof(AdAttributeNames.sAMAccountName) },
            { nameof(UserAccount.DisplayName), nameof(AdAttributeNames.displayName) },
            { nameof(UserAccount.UserPrincipalName), nameof(AdAttributeNames.userPrincipalName) },
            { nameof(UserAccount.HomeDirectory), nameof(AdAttributeNames.homeDrive) },
            { nameof(UserAccount.HomePath), nameof(AdAttributeNames.homePath) },
            { nameof(UserAccount.ScriptPath), nameof(AdAttributeNames.scriptPath) },
            { nameof(UserAccount.ProfilePath), nameof(AdAttributeNames.profilePath) },
            { nameof(UserAccount.UserWorkstations), nameof(AdAttributeNames.userWorkstations) },
            { nameof(UserAccount.PasswordLastSet), nameof(AdAttributeNames.pwdLastSet) },
            { nameof(UserAccount.AccountExpires), nameof(AdAttributeNames.accountExpires) },
            { nameof(UserAccount.PrimaryGroupId), nameof(AdAttributeNames.primaryGroupID) },
            { nameof(UserAccount.AllowedToDelegateTo), AdAttributeNames.msDSAllowedToDelegateToEscaped },
            { nameof(UserAccount.OldUacValue), nameof(AdAttributeNames.userAccountControl) },
            { nameof(UserAccount.NewUacValue), nameof(AdAttributeNames.userAccountControl) },
            { nameof(UserAccount.UserAccountControl), nameof(AdAttributeNames.userAccountControl) },
            { nameof(UserAccount.UserParameters), nameof(AdAttributeNames.userParameters) },
            { nameof(UserAccount.SidHistory), nameof(AdAttributeNames.sIDHistory) },
            { nameof(UserAccount.LogonHours), nameof(AdAttributeNames.logonHours) }
        };

        /// <summary>
        /// Defines both the supported event ids and the class created for each; several ids share
        /// one class.
        /// </summary>
        static Dictionary<long, Type> eventMap = new()
        {
            [(long)EventOperation.Lock] = typeof(UserLockedEvent),
            [(long)EventOperation.Unlock] = typeof(UserAccountManagementEvent),
            [(long)EventOperation.LogonFailed] = typeof(AccountLockoutEvent),
            [(long)EventOperation.AdministrativeGroupChanged] = typeof(AdminGroupChangedEvent),
            [(long)EventOperation.UserAccountChanged] = typeof(UserAccountManagementEvent),
            [(long)EventOperation.GroupDeleted] = typeof(SecurityGroupManagement),
            [(long)EventOperation.SecurityLocalGroupChanged] = typeof(SecurityGroupManagement),
            [(long)EventOperation.SecurityGlobalGroupChanged] = typeof(SecurityGroupManagement),
            [(long)EventOperation.PasswordReset] = typeof(PasswordResetEvent),
            [(long)EventOperation.PasswordChange] = typeof(PasswordChangeEvent),
        };

        private readonly Cyverex.ServiceManager.Cache.Contracts.ICacheService cacheService;
        private readonly log4net.ILog logger;
        private readonly IInitiatorLookupService initiatorLookup;

        /// <summary>
        /// Returns null when every value is null or empty; for example, { null, "", "x" } gives
        /// "x".
        /// </summary>
        internal static string FirstNonEmpty(string[] values)
        {
            return values.FirstOrDefault(a => !string.IsNullOrEmpty(a));
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AccountEventConverter"/> class.
        /// </summary>
        public AccountEventConverter(ILog logger, IInitiatorLookupService initiatorLookup, ICacheService cacheService)
        {
            this.logger = logger;
            this.cacheService = cacheService;
            this.initiatorLookup = initiatorLookup;
        }
        private async Task<GraphObject> LookupSidAsync(string domainId, string sid, string name)
        {
            // The cache key holds only the domain and the SID, so the name argument does not
            // affect caching: the first result for a SID is reused for three hours whatever name
            // later callers pass.
            var token = $"wa_{domainId}/{sid}";

            try
            {
                return await cacheService.GetOrAddAbsoluteAsync(token, async () => await initiatorLookup.LookupAsync(domainId, sid, name), TimeSpan.FromHours(3));
            }
            catch (Exception ex)
            {
                // Lookup and cache errors are logged as warnings and swallowed, and the caller
                // gets null.
                logger.Warn($"Failed to lookup {token} : {ex.Message}");
            }

            return default;
        }

        private string GetActivityByEventId(EventOperation eventId)
        {
            // Finds a non-public static property named after the operation, such as
            // EventOperation_Lock, on EventStrings by reflection; a missing property or a null
            // value yields an empty string.
            return (string)typeof(EventStrings).GetProperty($"{nameof(EventOperation)}_{eventId}", BindingFlags.NonPublic | BindingFlags.Static)?
                .GetValue(null) ?? string.Empty;
        }
    }
}
