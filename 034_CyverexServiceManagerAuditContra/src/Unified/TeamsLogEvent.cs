/*
 * Models a Teams unified log record and its helper types. TeamsLogEvent adds team, channel,
 * member, add-on and message fields to the base event. MicrosoftTeamsMember describes one member
 * and that member's role, and a local KeyValuePair class holds extra properties. TeamsOperations
 * lists operation names as const strings whose values equal their member names.
 */
using System.ComponentModel;
using Newtonsoft.Json;

namespace Cyverex.ServiceManager.Audit.Contracts.Unified
{
    public class TeamsLogEvent : UnifiedLogEvent
    {
        public string MessageId { get; set; }

        /// <summary>
        /// Each entry holds a member's UPN, role and display name.
        /// </summary>
        public MicrosoftTeamsMember[] Members { get; set; }

        public string TeamName { get; set; }

        public string TeamGuid { get; set; }

        public string ChannelType { get; set; }

        public string ChannelName { get; set; }

        public string ChannelGuid { get; set; }

        /// <summary>
        /// Resolves to the KeyValuePair class declared below in this namespace, a mutable class
        /// rather than the generic struct of the same name.
        /// </summary>
        public KeyValuePair[] ExtraProperties { get; set; }

        public AddOnType AddOnType { get; set; }

        public string AddonName { get; set; }

        public string AddOnGuid { get; set; }

        public string TabType { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Name, OldValue and NewValue are plain strings here, unlike the object-typed values in
        /// TargetUpdateProperty.
        /// </summary>
        public string OldValue { get; set; }

        public string NewValue { get; set; }

        public string AADGroupId { get; set; }

        public string CommunicationType { get; set; }

        public string ItemName { get; set; }
    }

    public class MicrosoftTeamsMember
    {
        public string UPN { get; set; }

        public MemberRoleType Role { get; set; }

        public string DisplayName { get; set; }
    }

    /// <summary>
    /// A class with settable Key and Value, so an entry can be null and can be changed after it is
    /// read, unlike a struct pair.
    /// </summary>
    public  class KeyValuePair
    {
        public string Key { get; set; }

        public string Value { get; set; }
    }

    /// <summary>
    /// A non-static class that holds only constants; each value equals its member name, so nameof
    /// on a member gives the same text.
    /// </summary>
    public class TeamsOperations
    {
        public const string ChannelAdded = "ChannelAdded";
        public const string ChannelDeleted = "ChannelDeleted";
        public const string ChannelSettingChanged = "ChannelSettingChanged";
        public const string MemberAdded = "MemberAdded";
        public const string MemberRemoved = "MemberRemoved";
        public const string MemberRoleChanged = "MemberRoleChanged";
        public const string TeamSettingChanged = "TeamSettingChanged";
        public const string TeamCreated = "TeamCreated";
        public const string TeamDeleted = "TeamDeleted";
        public const string TeamsTenantSettingChanged = "TeamsTenantSettingChanged";
        public const string BotAddedToTeam = "BotAddedToTeam";
        public const string ConnectorAdded = "ConnectorAdded";
        public const string TabAdded = "TabAdded";
        public const string BotRemovedFromTeam = "BotRemovedFromTeam";
        public const string ConnectorRemoved = "ConnectorRemoved";
        public const string TabRemoved = "TabRemoved";
        public const string TabUpdated = "TabUpdated";
        public const string ConnectorUpdated = "ConnectorUpdated";
        /// <summary>
        /// From here the list moves from team, channel, member and add-on changes to session,
        /// message, meeting and app events.
        /// </summary>
        public const string TeamsSessionStarted = "TeamsSessionStarted";
        public const string MessageCreatedHasLink = "MessageCreatedHasLink";
        public const string MessageReadReceiptReceived = "MessageReadReceiptReceived";
        public const string SubscribedToMessages = "SubscribedToMessages";
        public const string ReactedToMessage = "ReactedToMessage";
        public const string MessageCreatedNotification = "MessageCreatedNotification";
        public const string MeetingParticipantDetail = "MeetingParticipantDetail";
        public const string MeetingDetail = "MeetingDetail";
        public const string AppInstalled = "AppInstalled";
        public const string MessagesListed = "MessagesListed";
        public const string MessageDeleted = "MessageDeleted";
    }
}
