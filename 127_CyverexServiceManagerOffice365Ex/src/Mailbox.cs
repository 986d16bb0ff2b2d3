
/*
 * Describes a mailbox as a property bag. Every property reads through the inherited GetMember with
 * its declared type and writes through SetMember, so the class keeps no fields of its own. Values
 * keep their declared shapes: sizes, quotas and durations as strings, identifiers as Guid,
 * timestamps as DateTime, multi-valued settings as string arrays, and resourceCapacity as the only
 * int. It extends MailEnabledOrgPerson, so the sync and picture flags come from there.
 */
using System.Text.Json.Serialization;

namespace Cyverex.ServiceManager.Office365.Exchange.Contracts;

public class Mailbox : MailEnabledOrgPerson
{
    /// <summary>
    /// The members from here to windowsLiveID run in case-insensitive alphabetical order, which is
    /// where a new member keeps its place. Each bool flag is a value type and never reports null.
    /// </summary>
    public bool accountDisabled {get{return GetMember<bool>();}set{SetMember(value);}}
    public string addressBookPolicy {get{return GetMember<string>();}set{SetMember(value);}}
    public string adminDisplayVersion {get{return GetMember<string>();}set{SetMember(value);}}
    public bool antispamBypassEnabled {get{return GetMember<bool>();}set{SetMember(value);}}
    public string archiveDatabase {get{return GetMember<string>();}set{SetMember(value);}}
    /// <summary>
    /// Being a Guid, this never comes back as null, so code checking for a missing archive cannot
    /// rely on a null test.
    /// </summary>
    public Guid archiveGuid {get{return GetMember<Guid>();}set{SetMember(value);}}
    public string[] archiveName {get{return GetMember<string[]>();}set{SetMember(value);}}
    /// <summary>
    /// Archive quotas are text, so they must be parsed before comparing. An ordinal comparison
    /// would put "9 GB" after "10 GB", because '9' sorts after '1'.
    /// </summary>
    public string archiveQuota {get{return GetMember<string>();}set{SetMember(value);}}
    public string archiveRelease {get{return GetMember<string>();}set{SetMember(value);}}
    public string archiveState {get{return GetMember<string>();}set{SetMember(value);}}
    public string archiveStatus {get{return GetMember<string>();}set{SetMember(value);}}
    public string archiveWarningQuota {get{return GetMember<string>();}set{SetMember(value);}}
    /// <summary>
    /// auditAdmin, auditDelegate and auditOwner are separate string arrays; defaultAuditSet in the
    /// trailing block is a fourth array of the same shape.
    /// </summary>
    public string[] auditAdmin {get{return GetMember<string[]>();}set{SetMember(value);}}
    public string[] auditDelegate {get{return GetMember<string[]>();}set{SetMember(value);}}
    public bool auditEnabled {get{return GetMember<bool>();}set{SetMember(value);}}
    /// <summary>
    /// auditLogAgeLimit is a string, not a TimeSpan, so the duration arrives unparsed;
    /// litigationHoldDuration and retainDeletedItemsFor follow the same pattern.
    /// </summary>
    public string auditLogAgeLimit {get{return GetMember<string>();}set{SetMember(value);}}
    public string[] auditOwner {get{return GetMember<string[]>();}set{SetMember(value);}}
    public bool autoExpandingArchiveEnabled {get{return GetMember<bool>();}set{SetMember(value);}}
    public string calendarLoggingQuota {get{return GetMember<string>();}set{SetMember(value);}}
    public bool calendarRepairDisabled {get{return GetMember<bool>();}set{SetMember(value);}}
    public bool calendarVersionStoreDisabled {get{return GetMember<bool>();}set{SetMember(value);}}
    /// <summary>
    /// Hold-related flags are spread by the alphabetical order: complianceTagHoldApplied and
    /// delayHoldApplied here, litigationHoldEnabled and retentionHoldEnabled further down, and
    /// delayReleaseHoldApplied in the trailing block. Code gathering hold state has to read each of
    /// them.
    /// </summary>
    public bool complianceTagHoldApplied {get{return GetMember<bool>();}set{SetMember(value);}}
    /// <summary>
    /// The database appears twice: by name here and as databaseGuid in the trailing block. Each
    /// setter passes only its own value to SetMember, so nothing here keeps the two consistent.
    /// archiveDatabase and archiveDatabaseGuid behave the same way.
    /// </summary>
    public string database {get{return GetMember<string>();}set{SetMember(value);}}
    public bool delayHoldApplied {get{return GetMember<bool>();}set{SetMember(value);}}
    public bool deliverToMailboxAndForward {get{return GetMember<bool>();}set{SetMember(value);}}
    /// <summary>
    /// disabledArchiveDatabase and disabledArchiveGuid mirror the archive pair above, with the same
    /// string/Guid split.
    /// </summary>
    public string disabledArchiveDatabase {get{return GetMember<string>();}set{SetMember(value);}}
    public Guid disabledArchiveGuid {get{return GetMember<Guid>();}set{SetMember(value);}}
    /// <summary>
    /// Despite the shared stem, this is a bool, while mailboxLocations below is a string array, so
    /// it does not hold any location entries itself.
    /// </summary>
    public bool disabledMailboxLocations {get{return GetMember<bool>();}set{SetMember(value);}}
    public bool downgradeHighPriorityMessagesEnabled {get{return GetMember<bool>();}set{SetMember(value);}}
    public bool elcProcessingDisabled {get{return GetMember<bool>();}set{SetMember(value);}}
    public Guid exchangeGuid {get{return GetMember<Guid>();}set{SetMember(value);}}
    /// <summary>
    /// The security descriptor is kept as raw text; this class does not parse it into individual
    /// access entries.
    /// </summary>
    public string exchangeSecurityDescriptor {get{return GetMember<string>();}set{SetMember(value);}}
    public string exchangeUserAccountControl {get{return GetMember<string>();}set{SetMember(value);}}
    public string externalOofOptions {get{return GetMember<string>();}set{SetMember(value);}}
    public string forwardingAddress {get{return GetMember<string>();}set{SetMember(value);}}
    public bool hasSnackyAppData {get{return GetMember<bool>();}set{SetMember(value);}}
    public bool imListMigrationCompleted {get{return GetMember<bool>();}set{SetMember(value);}}
    public string immutableId {get{return GetMember<string>();}set{SetMember(value);}}
    public bool includeInGarbageCollection {get{return GetMember<bool>();}set{SetMember(value);}}
    public bool isExcludedFromServingHierarchy {get{return GetMember<bool>();}set{SetMember(value);}}
    public bool isHierarchyReady {get{return GetMember<bool>();}set{SetMember(value);}}
    public bool isHierarchySyncEnabled {get{return GetMember<bool>();}set{SetMember(value);}}
    /// <summary>
    /// isInactiveMailbox and wasInactiveMailbox further down are separate members with no link
    /// here, so setting one leaves the other unchanged.
    /// </summary>
    public bool isInactiveMailbox {get{return GetMember<bool>();}set{SetMember(value);}}
    public bool isLinked {get{return GetMember<bool>();}set{SetMember(value);}}
    public bool isMachineToPersonTextMessagingEnabled {get{return GetMember<bool>();}set{SetMember(value);}}
    public bool isMailboxEnabled {get{return GetMember<bool>();}set{SetMember(value);}}
    public bool isPersonToPersonTextMessagingEnabled {get{return GetMember<bool>();}set{SetMember(value);}}
    public bool isResource {get{return GetMember<bool>();}set{SetMember(value);}}
    public bool isRootPublicFolderMailbox {get{return GetMember<bool>();}set{SetMember(value);}}
    public bool isShared {get{return GetMember<bool>();}set{SetMember(value);}}
    /// <summary>
    /// Soft deletion is split across two independent flags. Code that needs "soft-deleted for any
    /// reason" has to check both isSoftDeletedByDisable and isSoftDeletedByRemove.
    /// </summary>
    public bool isSoftDeletedByDisable {get{return GetMember<bool>();}set{SetMember(value);}}
    public bool isSoftDeletedByRemove {get{return GetMember<bool>();}set{SetMember(value);}}
    /// <summary>
    /// issueWarningQuota starts with "is" but is a quota string, not one of the bool flags around
    /// it.
    /// </summary>
    public string issueWarningQuota {get{return GetMember<string>();}set{SetMember(value);}}
    public string journalArchiveAddress {get{return GetMember<string>();}set{SetMember(value);}}
    public string linkedMasterAccount {get{return GetMember<string>();}set{SetMember(value);}}
    public string litigationHoldDuration {get{return GetMember<string>();}set{SetMember(value);}}
    public bool litigationHoldEnabled {get{return GetMember<bool>();}set{SetMember(value);}}
    public string litigationHoldOwner {get{return GetMember<string>();}set{SetMember(value);}}
    public string[] mailboxLocations {get{return GetMember<string[]>();}set{SetMember(value);}}
    public string mailboxMoveBatchName {get{return GetMember<string>();}set{SetMember(value);}}
    /// <summary>
    /// Move flags arrive as a single string rather than an enum, so testing one flag means matching
    /// text.
    /// </summary>
    public string mailboxMoveFlags {get{return GetMember<string>();}set{SetMember(value);}}
    public string mailboxMoveRemoteHostName {get{return GetMember<string>();}set{SetMember(value);}}
    public string mailboxMoveStatus {get{return GetMember<string>();}set{SetMember(value);}}
    public string mailboxPlan {get{return GetMember<string>();}set{SetMember(value);}}
    public string mailboxRelease {get{return GetMember<string>();}set{SetMember(value);}}
    public bool messageCopyForSendOnBehalfEnabled {get{return GetMember<bool>();}set{SetMember(value);}}
    public bool messageCopyForSentAsEnabled {get{return GetMember<bool>();}set{SetMember(value);}}
    public bool messageTrackingReadStatusEnabled {get{return GetMember<bool>();}set{SetMember(value);}}
    /// <summary>
    /// microsoftOnlineServicesID, netID, userPrincipalName and windowsLiveID are separate strings;
    /// each setter writes only its own member, so they are never synchronised here.
    /// </summary>
    public string microsoftOnlineServicesID {get{return GetMember<string>();}set{SetMember(value);}}
    public string netID {get{return GetMember<string>();}set{SetMember(value);}}
    public string office {get{return GetMember<string>();}set{SetMember(value);}}
    public string[] persistedCapabilities {get{return GetMember<string[]>();}set{SetMember(value);}}
    /// <summary>
    /// The two prohibit quotas and issueWarningQuota are text, like the archive quotas, so ordering
    /// or comparing them needs parsing first.
    /// </summary>
    public string prohibitSendQuota {get{return GetMember<string>();}set{SetMember(value);}}
    public string prohibitSendReceiveQuota {get{return GetMember<string>();}set{SetMember(value);}}
    public string[] protocolSettings {get{return GetMember<string[]>();}set{SetMember(value);}}
    public bool queryBaseDNRestrictionEnabled {get{return GetMember<bool>();}set{SetMember(value);}}
    /// <summary>
    /// Though it sounds numeric, recipientLimits is a string, unlike resourceCapacity below.
    /// </summary>
    public string recipientLimits {get{return GetMember<string>();}set{SetMember(value);}}
    public string recoverableItemsQuota {get{return GetMember<string>();}set{SetMember(value);}}
    public string recoverableItemsWarningQuota {get{return GetMember<string>();}set{SetMember(value);}}
    public string remoteRecipientType {get{return GetMember<string>();}set{SetMember(value);}}
    public bool resetPasswordOnNextLogon {get{return GetMember<bool>();}set{SetMember(value);}}
    /// <summary>
    /// A non-nullable int never reports null. If an unset value comes back as 0, it looks the same
    /// as an explicit zero.
    /// </summary>
    public int resourceCapacity {get{return GetMember<int>();}set{SetMember(value);}}
    public string resourceType {get{return GetMember<string>();}set{SetMember(value);}}
    public string retainDeletedItemsFor {get{return GetMember<string>();}set{SetMember(value);}}
    public bool retainDeletedItemsUntilBackup {get{return GetMember<bool>();}set{SetMember(value);}}
    public string retentionComment {get{return GetMember<string>();}set{SetMember(value);}}
    public bool retentionHoldEnabled {get{return GetMember<bool>();}set{SetMember(value);}}
    public string retentionPolicy {get{return GetMember<string>();}set{SetMember(value);}}
    public string retentionUrl {get{return GetMember<string>();}set{SetMember(value);}}
    public string roleAssignmentPolicy {get{return GetMember<string>();}set{SetMember(value);}}
    public bool roomMailboxAccountEnabled {get{return GetMember<bool>();}set{SetMember(value);}}
    public string rulesQuota {get{return GetMember<string>();}set{SetMember(value);}}
    /// <summary>
    /// This samAccountName is separate from DistributionGroup's member of the same name, because
    /// Mailbox and DistributionGroup do not derive from each other.
    /// </summary>
    public string samAccountName {get{return GetMember<string>();}set{SetMember(value);}}
    public string serverLegacyDN {get{return GetMember<string>();}set{SetMember(value);}}
    public string serverName {get{return GetMember<string>();}set{SetMember(value);}}
    public string sharingPolicy {get{return GetMember<string>();}set{SetMember(value);}}
    public bool singleItemRecoveryEnabled {get{return GetMember<bool>();}set{SetMember(value);}}
    public bool sKUAssigned {get{return GetMember<bool>();}set{SetMember(value);}}
    public string sourceAnchor {get{return GetMember<string>();}set{SetMember(value);}}
    /// <summary>
    /// Unlike the whenCreated/whenCreatedUTC pairs on DirectoryObject, the DateTime members here
    /// have no UTC twin, so a value's Kind is the only hint of its time zone.
    /// </summary>
    public DateTime stsRefreshTokensValidFrom {get{return GetMember<DateTime>();}set{SetMember(value);}}
    public bool uMEnabled {get{return GetMember<bool>();}set{SetMember(value);}}
    public string usageLocation {get{return GetMember<string>();}set{SetMember(value);}}
    public bool useDatabaseQuotaDefaults {get{return GetMember<bool>();}set{SetMember(value);}}
    public bool useDatabaseRetentionDefaults {get{return GetMember<bool>();}set{SetMember(value);}}
    public string userPrincipalName {get{return GetMember<string>();}set{SetMember(value);}}
    public bool wasInactiveMailbox {get{return GetMember<bool>();}set{SetMember(value);}}
    public DateTime whenMailboxCreated {get{return GetMember<DateTime>();}set{SetMember(value);}}
    public string windowsLiveID {get{return GetMember<string>();}set{SetMember(value);}}

    /// <summary>
    /// These eight members sit outside the alphabetical run above and are ordered alphabetically
    /// among themselves. archiveDatabaseGuid and databaseGuid are the Guid counterparts of the
    /// archiveDatabase and database strings.
    /// </summary>
    public Guid archiveDatabaseGuid {get{return GetMember<Guid>();}set{SetMember(value);}}
    public Guid databaseGuid {get{return GetMember<Guid>();}set{SetMember(value);}}
    public string[] defaultAuditSet {get{return GetMember<string[]>();}set{SetMember(value);}}
    public bool delayReleaseHoldApplied {get{return GetMember<bool>();}set{SetMember(value);}}
    /// <summary>
    /// enforcedTimestamps is a single string, not a DateTime or a collection, so any timestamps it
    /// holds are unparsed text.
    /// </summary>
    public string enforcedTimestamps {get{return GetMember<string>();}set{SetMember(value);}}
    public bool isMonitoringMailbox {get{return GetMember<bool>();}set{SetMember(value);}}
    public string mainShardAddress {get{return GetMember<string>();}set{SetMember(value);}}
    public bool messageRecallProcessingEnabled {get{return GetMember<bool>();}set{SetMember(value);}}
}
