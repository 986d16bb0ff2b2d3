/*
 * Holds the qualified string names that identify schema types, as public constants on one static
 * class, plus three helpers that rebuild such a name by putting a fixed prefix in front of a short
 * name. The constants and helpers share no state. A helper's result equals a constant only when
 * the short part is passed exactly as the literal spells it, and the literal often departs from
 * the member name, so ADLogCollectionAction holds
 * "cyverex.graph.activeDirectoryLogCollectionAction". The values are matched by content, so any
 * edit to a literal changes which stored or compared name it equals.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Constants
{
    /// <summary>
    /// Catalogue of qualified type names, grouped by prefix: "cyverex.graph.", "microsoft.graph.",
    /// "microsoft.ad.", "microsoft.exo." and "cyverex.azureRM.". These are const fields, so their
    /// values are copied into every assembly that compiles against them. After changing a value,
    /// rebuild every dependent assembly, or old and new names will coexist. Because they are
    /// constants, they can also be used in switch case labels and attribute arguments. Each value
    /// is one fixed string, so it must stay unique within the catalogue and must not be reused for
    /// a second member.
    /// </summary>
    public static class TypeNames
    {
        #region Root Types

        /// <summary>
        /// The root names in this region all use the "cyverex.graph." prefix. Each equals
        /// GetCyverexFullName applied to the camel-case short part, for example "statisticsRoot".
        /// </summary>
        public const string StatisticsRoot = "cyverex.graph.statisticsRoot";

        /// <summary>
        /// Each root name in this group is its member name with the first letter lowered, so
        /// "serviceRoot" here. That pattern does not hold for many names further down, so check the
        /// literal before building a short name from a member name.
        /// </summary>
        public const string ServiceRoot = "cyverex.graph.serviceRoot";

        /// <summary>
        /// HistoryRoot and HistoryRecord both start with "cyverex.graph.history". A prefix test on
        /// that string therefore matches both values, and nothing else in the catalogue.
        /// </summary>
        public const string HistoryRoot = "cyverex.graph.historyRoot";

        /// <summary>
        /// GetCyverexFullName("dictionaryRoot") returns a string equal to this constant. It is a
        /// new string from interpolation, so compare it with == or string.Equals, which compare
        /// content.
        /// </summary>
        public const string DictionaryRoot = "cyverex.graph.dictionaryRoot";

        /// <summary>
        /// SchemaRoot is "cyverex.graph.schemaRoot". The schema-related values further down, such
        /// as SchemaTerm and SchemaProperty, share the "schema" start, but "schemaOperation" is
        /// stored under the member Operation.
        /// </summary>
        public const string SchemaRoot = "cyverex.graph.schemaRoot";

        /// <summary>
        /// AuthorityRoot ("authorityRoot") and AuthorityRole ("authorityRole") differ only in their
        /// last three letters. A typo between them still compiles and gives a valid-looking but
        /// different name.
        /// </summary>
        public const string AuthorityRoot = "cyverex.graph.authorityRoot";

        /// <summary>
        /// HistoryRecord sits in the region titled Root Types, though its short part has no "Root"
        /// suffix. Every value in this region carries the "cyverex.graph." prefix, but several
        /// values with that prefix sit in other regions.
        /// </summary>
        public const string HistoryRecord = "cyverex.graph.historyRecord";

        /// <summary>
        /// An ordinal EndsWith("entity") matches this value but not PersistentEntity or
        /// PermissionGrantEntity, whose suffix starts with an upper-case "E".
        /// </summary>
        public const string Entity = "cyverex.graph.entity";

        public const string PersistentEntity = "cyverex.graph.persistentEntity";

        /// <summary>
        /// DirectoryObject ("cyverex.graph.directoryObject") differs from MsGraphDirectoryObject
        /// and MsAdDirectoryObject only by prefix.
        /// </summary>
        public const string DirectoryObject = "cyverex.graph.directoryObject";

        /// <summary>
        /// ManagedPartition ("managedPartition"), Partition ("partition") and MsAdPartition
        /// ("microsoft.ad.msAdPartition") are three separate strings. Choose the constant by its
        /// value, not by the word it shares with the others.
        /// </summary>
        public const string ManagedPartition = "cyverex.graph.managedPartition";

        public const string ManagedTenant = "cyverex.graph.managedTenant";

        public const string ManagedSystem = "cyverex.graph.managedSystem";

        /// <summary>
        /// ManagedSystem and ManagedLiveSystem are not prefixes of one another, because "Live" sits
        /// in the middle: "managedSystem" against "managedLiveSystem".
        /// </summary>
        public const string ManagedLiveSystem = "cyverex.graph.managedLiveSystem";

        public const string ManagedHost = "cyverex.graph.managedHost";

        /// <summary>
        /// "cyverex.graph.agent" is the start of several other values, among them AgentTask,
        /// AgentDeploymentJob and the agent…Settings names. An ordinal StartsWith test on this
        /// constant would match all of them.
        /// </summary>
        public const string Agent = "cyverex.graph.agent";

        public const string AgentTask = "cyverex.graph.agentTask";

        public const string AzureSyncConfiguration = "cyverex.graph.azureSyncConfiguration";

        /// <summary>
        /// Here the member and the value agree on capital "AD" ("azureADCloudSyncConfiguration").
        /// The next constant keeps capital "AD" in its value even though its member name writes
        /// "Ad".
        /// </summary>
        public const string AzureADCloudSyncConfiguration = "cyverex.graph.azureADCloudSyncConfiguration";

        /// <summary>
        /// The member is AzureAdConnectServer, but the value is "azureADConnectServer".
        /// GetCyverexFullName("azureAdConnectServer") builds a different string that no ordinal
        /// comparison equates with this one.
        /// </summary>
        public const string AzureAdConnectServer = "cyverex.graph.azureADConnectServer";

        public const string CloudSyncJob = "cyverex.graph.cloudSyncJob";

        /// <summary>
        /// ConnectionCredential, PasswordCredential and TokenCredential are separate literals with
        /// no shared stem except "Credential". Renaming one member leaves the other two values
        /// untouched.
        /// </summary>
        public const string ConnectionCredential = "cyverex.graph.connectionCredential";

        public const string PasswordCredential = "cyverex.graph.passwordCredential";

        public const string TokenCredential = "cyverex.graph.tokenCredential";

        /// <summary>
        /// Subscription ("subscription") is distinct from CloudSubscription, AzureSubscription and
        /// AwsSubscription. A case-sensitive EndsWith("subscription") matches only this one, since
        /// the others end in "Subscription".
        /// </summary>
        public const string Subscription = "cyverex.graph.subscription";

        public const string DomainController = "cyverex.graph.domainController";

        public const string Checkpoint = "cyverex.graph.checkpoint";

        /// <summary>
        /// Job is the bare "cyverex.graph.job". An ordinal EndsWith("job") test on the full string
        /// matches only this value, because the other job names end in "Job" with a capital.
        /// </summary>
        public const string Job = "cyverex.graph.job";

        public const string Rule = "cyverex.graph.rule";

        public const string RuleParameters = "cyverex.graph.ruleParameters";

        public const string BackupJob = "cyverex.graph.backupJob";

        public const string DataCollectionJob = "cyverex.graph.dataCollectionJob";

        public const string ActiveDirectoryDataCollectionJob = "cyverex.graph.activeDirectoryDataCollectionJob";

        /// <summary>
        /// The digits in "microsoft365DataCollectionJob" are part of the short part. They must be
        /// passed literally to GetCyverexFullName, as for Microsoft365AuxiliaryCollectionJob below.
        /// </summary>
        public const string Microsoft365DataCollectionJob = "cyverex.graph.microsoft365DataCollectionJob";

        public const string Microsoft365AuxiliaryCollectionJob = "cyverex.graph.microsoft365AuxiliaryCollectionJob";

        public const string ReportingJob = "cyverex.graph.reportingJob";

        public const string ExportJob = "cyverex.graph.exportJob";

        public const string AgentDeploymentJob = "cyverex.graph.agentDeploymentJob";

        public const string AzureDeploymentJob = "cyverex.graph.azureDeploymentJob";

        public const string RetrieveLogsJob = "cyverex.graph.retrieveLogsJob";

        public const string CloudRecoverySite = "cyverex.graph.cloudRecoverySite";

        public const string AzureRecoverySite = "cyverex.graph.azureRecoverySite";

        public const string AwsRecoverySite = "cyverex.graph.awsRecoverySite";

        public const string CloudSubscription = "cyverex.graph.cloudSubscription";

        public const string AzureSubscription = "cyverex.graph.azureSubscription";

        public const string AwsSubscription = "cyverex.graph.awsSubscription";

        public const string RestoreJob = "cyverex.graph.restoreJob";

        public const string RollbackJob = "cyverex.graph.rollbackJob";

        public const string AuditJob = "cyverex.graph.auditJob";

        public const string EventCollectionJob = "cyverex.graph.eventCollectionJob";

        public const string MaintenanceJob = "cyverex.graph.maintenanceJob";

        public const string ArchiveUpgradeJob = "cyverex.graph.archiveUpgradeJob";

        /// <summary>
        /// ArchiveUpgradeActionConfig sits among the job names rather than with the other
        /// …ActionConfig values further down. Its place in the file has no effect on its value.
        /// </summary>
        public const string ArchiveUpgradeActionConfig = "cyverex.graph.archiveUpgradeActionConfig";

        /// <summary>
        /// JobSettings ("jobSettings") and DCJobSettings ("dCJobSettings") share the ending
        /// "JobSettings". Under ordinal comparison the lower-case "j" in this one keeps them apart
        /// at the first differing letter.
        /// </summary>
        public const string JobSettings = "cyverex.graph.jobSettings";

        public const string RecoverySiteSettings = "cyverex.graph.recoverySiteSettings";

        public const string AzureRecoverySiteSettings = "cyverex.graph.azureRecoverySiteSettings";

        public const string AwsRecoverySiteSettings = "cyverex.graph.awsRecoverySiteSettings";

        /// <summary>
        /// The short part starts with a lower-case "d" ("dCJobSettings"). This is the form
        /// GetCyverexFullName needs to reproduce this value.
        /// </summary>
        public const string DCJobSettings = "cyverex.graph.dCJobSettings";

        /// <summary>
        /// Inside a short part, "DC" keeps both capitals ("backupDCSettings"). Only at the very
        /// start is the first letter lowered, as in "dCJobSettings".
        /// </summary>
        public const string BackupDCSettings = "cyverex.graph.backupDCSettings";

        public const string RestoreDCSettings = "cyverex.graph.restoreDCSettings";

        public const string SingleDCRestoreSettings = "cyverex.graph.singleDCRestoreSettings";

        /// <summary>
        /// The value reorders the member's words: SingleDCInplaceRestoreSettings holds
        /// "inplaceRestoreSingleDCSettings". A short name built from the member's word order does
        /// not match it.
        /// </summary>
        public const string SingleDCInplaceRestoreSettings = "cyverex.graph.inplaceRestoreSingleDCSettings";

        public const string ForestRecoveryDCSettings = "cyverex.graph.forestRecoveryDCSettings";

        /// <summary>
        /// "inplace" is written with a lower-case "p" here and in the value above, while
        /// InPlaceRestoreActionConfig and InPlaceRestoreActionResult use "inPlace". Ordinal
        /// comparisons treat the two spellings as different.
        /// </summary>
        public const string InplaceRestoreFRDCSettings = "cyverex.graph.inplaceRestoreFRDCSettings";

        /// <summary>
        /// The value keeps the member's word order and casing, "restoreFromBackupFRDCSettings", so
        /// only the first letter changes when it is rebuilt with GetCyverexFullName.
        /// </summary>
        public const string RestoreFromBackupFRDCSettings = "cyverex.graph.restoreFromBackupFRDCSettings";

        public const string BackupStorageSettings = "cyverex.graph.backupStorageSettings";

        public const string LocalBackupStorageSettings = "cyverex.graph.localBackupStorageSettings";

        public const string NetworkBackupStorageSettings = "cyverex.graph.networkBackupStorageSettings";

        /// <summary>
        /// DomainControllersBackupJob uses the plural "Controllers", while
        /// SingleDomainControllerBackupJob and SingleDomainControllerRestoreJob use the singular
        /// "Controller". The values follow the members exactly.
        /// </summary>
        public const string DomainControllersBackupJob = "cyverex.graph.domainControllersBackupJob";

        public const string ActiveDirectoryRecoveryJob = "cyverex.graph.activeDirectoryRecoveryJob";

        public const string DomainControllersRecoveryJob = "cyverex.graph.domainControllersRecoveryJob";

        public const string ForestRecoveryJob = "cyverex.graph.forestRecoveryJob";

        /// <summary>
        /// The member capitalizes "StandBy", but the value has "standbyForestRecoveryJob" with a
        /// lower-case "b", the same casing as StandbyForestRecoveryActionConfig.
        /// </summary>
        public const string StandByForestRecoveryJob = "cyverex.graph.standbyForestRecoveryJob";

        public const string SingleDomainControllerBackupJob = "cyverex.graph.singleDomainControllerBackupJob";

        public const string SingleDomainControllerRestoreJob = "cyverex.graph.singleDomainControllerRestoreJob";

        /// <summary>
        /// BackupDiscoveryJob and BackupDiscoveryActionConfig share the stem "backupDiscovery" and
        /// differ only in their suffixes, "Job" and "ActionConfig".
        /// </summary>
        public const string BackupDiscoveryJob = "cyverex.graph.backupDiscoveryJob";

        public const string StorageConfigurationJob = "cyverex.graph.storageConfigurationJob";

        public const string RetentionJob = "cyverex.graph.retentionJob";

        public const string StatisticsJob = "cyverex.graph.statisticsJob";

        public const string AlertingJob = "cyverex.graph.alertingJob";

        public const string RiskAssessmentJob = "cyverex.graph.riskAssessmentJob";

        public const string ThreatsReportingJob = "cyverex.graph.threatsReportingJob";

        public const string ModifiedProperty = "cyverex.graph.modifiedProperty";

        public const string JobRecord = "cyverex.graph.jobRecord";

        public const string ExecutionRecord = "cyverex.graph.executionRecord";

        /// <summary>
        /// ExecutionRecord, ActionRecord, JobRecord and HistoryRecord all end in "Record". Each is
        /// a separate literal, so a suffix test on "Record" would match all four.
        /// </summary>
        public const string ActionRecord = "cyverex.graph.actionRecord";

        /// <summary>
        /// RecycleBin shares the short part "recycleBin" with no other cyverex name. The Graph and
        /// AD recycle bins use "msGraphRecycleBin" and "msAdRecycleBin".
        /// </summary>
        public const string RecycleBin = "cyverex.graph.recycleBin";

        /// <summary>
        /// AuthorityPrincipal is a "cyverex.graph." value, while SecurityPrincipal lives under
        /// "microsoft.ad.". The shared word "Principal" does not put them under one prefix.
        /// </summary>
        public const string AuthorityPrincipal = "cyverex.graph.authorityPrincipal";

        public const string Account = "cyverex.graph.account";

        public const string AccountProfileElement = "cyverex.graph.accountProfileElement";

        public const string AuthorityRole = "cyverex.graph.authorityRole";

        public const string AuditLogEvent = "cyverex.graph.auditLogEvent";

        public const string Partition = "cyverex.graph.partition";

        public const string CreationHistoryItem = "cyverex.graph.creationHistoryItem";

        public const string ExecutionMessage = "cyverex.graph.executionMessage";

        public const string EventCategory = "cyverex.graph.eventCategory";

        /// <summary>
        /// Alert ("alert") is an exact value of its own, and it is also the start of "alertRule",
        /// "alertingRecord", "alertConnector" and "alertTimeLineItem". A prefix test on this
        /// constant matches them all.
        /// </summary>
        public const string Alert = "cyverex.graph.alert";

        public const string SystemAlert = "cyverex.graph.systemAlert";

        /// <summary>
        /// AlertRule is separate from ChangeAlertRule and RiskAssessmentAlertRule, which sit in the
        /// SMS-Specific region but use the same "cyverex.graph." prefix.
        /// </summary>
        public const string AlertRule = "cyverex.graph.alertRule";

        public const string AlertingRecord = "cyverex.graph.alertingRecord";

        public const string AlertConnector = "cyverex.graph.alertConnector";

        /// <summary>
        /// TeamsConnector ("teamsConnector") is a prefix of TeamsConnectorSettings
        /// ("teamsConnectorSettings"). The same holds for MailConnector and MailConnectorSettings,
        /// so StartsWith is not an exact-type test here.
        /// </summary>
        public const string TeamsConnector = "cyverex.graph.teamsConnector";

        public const string MailConnector = "cyverex.graph.mailConnector";

        public const string SmtpConnector = "cyverex.graph.smtpConnector";

        /// <summary>
        /// RetentionRule follows the member name, while the three policy values after it put
        /// "Policy" before "By…".
        /// </summary>
        public const string RetentionRule = "cyverex.graph.retentionRule";

        /// <summary>
        /// The three retention policy values use the "retentionPolicyBy…" order, while the members
        /// read Retention…Policy. Short names passed to GetCyverexFullName must follow the string
        /// form, for example "retentionPolicyByCount".
        /// </summary>
        public const string RetentionCountPolicy = "cyverex.graph.retentionPolicyByCount";

        public const string RetentionObjectPolicy = "cyverex.graph.retentionPolicyByObject";

        public const string RetentionTimePolicy = "cyverex.graph.retentionPolicyByTime";

        public const string NotificationRule = "cyverex.graph.notificationRule";

        /// <summary>
        /// JobNotificationRule ("jobNotificationRule") and NotificationRule ("notificationRule")
        /// are unrelated strings as far as comparison goes. Neither is a prefix of the other once
        /// the "cyverex.graph." prefix is in front.
        /// </summary>
        public const string JobNotificationRule = "cyverex.graph.jobNotificationRule";

        public const string NotificationChannel = "cyverex.graph.notificationChannel";

        public const string TeamsNotificationChannel = "cyverex.graph.teamsNotificationChannel";

        public const string MailNotificationChannel = "cyverex.graph.mailNotificationChannel";

        public const string ConsoleNotificationChannel = "cyverex.graph.consoleNotificationChannel";

        /// <summary>
        /// StatisticsCounter ("statisticsCounter") and StatisticsRoot ("statisticsRoot") both begin
        /// with "cyverex.graph.statistics", as does StatisticsJob.
        /// </summary>
        public const string StatisticsCounter = "cyverex.graph.statisticsCounter";

        public const string LicenseCounter = "cyverex.graph.licenseCounter";

        public const string ProtectedItemsCounter = "cyverex.graph.protectedItemsCounter";

        public const string SimpleCounter = "cyverex.graph.simpleCounter";

        /// <summary>
        /// "timeLine" keeps a capital "L" in TimeLineCounter, ChangeTimeLineItem and
        /// AlertTimeLineItem. A short name written as "timelineCounter" does not match.
        /// </summary>
        public const string TimeLineCounter = "cyverex.graph.timeLineCounter";

        public const string ChangeTimeLineItem = "cyverex.graph.changeTimeLineItem";

        public const string AlertTimeLineItem = "cyverex.graph.alertTimeLineItem";

        public const string AggregationRule = "cyverex.graph.aggregationRule";

        public const string MailConnectorSettings = "cyverex.graph.mailConnectorSettings";

        public const string TeamsConnectorSettings = "cyverex.graph.teamsConnectorSettings";

        /// <summary>
        /// ActiveDirectoryBackupActionConfig, GroupPolicyBackupActionConfig,
        /// SystemBackupActionConfig and ControllersBackupActionConfig all end with
        /// "BackupActionConfig", the short part of this value, so an EndsWith test on it matches
        /// them too.
        /// </summary>
        public const string BackupActionConfig = "cyverex.graph.backupActionConfig";

        public const string ActiveDirectoryBackupActionConfig = "cyverex.graph.activeDirectoryBackupActionConfig";

        public const string GroupPolicyBackupActionConfig = "cyverex.graph.groupPolicyBackupActionConfig";

        public const string RulesExecutionActionConfig = "cyverex.graph.rulesExecutionActionConfig";

        public const string RestoreActionConfig = "cyverex.graph.restoreActionConfig";

        public const string RollbackActionConfig = "cyverex.graph.rollbackActionConfig";

        public const string DiscoveryActionConfig = "cyverex.graph.discoveryActionConfig";

        public const string ObjectLocationActionConfig = "cyverex.graph.objectLocationActionConfig";

        public const string UndeleteActionConfig = "cyverex.graph.undeleteActionConfig";

        public const string RetentionActionConfig = "cyverex.graph.retentionActionConfig";

        public const string MaintenanceActionConfig = "cyverex.graph.maintenanceActionConfig";

        public const string StorageHealthActionConfig = "cyverex.graph.storageHealthActionConfig";

        public const string MigrationActionConfig = "cyverex.graph.migrationActionConfig";

        /// <summary>
        /// BackupActionResult differs from BackupActionConfig only in its final word. The same
        /// Config/Result pairing appears for InPlaceRestore, AuthoritativeRestore, BackupInfo,
        /// RunQuery and Export.
        /// </summary>
        public const string BackupActionResult = "cyverex.graph.backupActionResult";

        /// <summary>
        /// The value spells "activeDirectoryLogCollectionAction" where the member has "AD". Like
        /// the three log-collection values that follow, it has no "Config" suffix.
        /// </summary>
        public const string ADLogCollectionAction = "cyverex.graph.activeDirectoryLogCollectionAction";

        public const string InitiatorDiscoveryAction = "cyverex.graph.initiatorDiscoveryAction";

        public const string AzureAuditLogCollectionAction = "cyverex.graph.azureAuditLogCollectionAction";

        /// <summary>
        /// The value begins "office365", a word that does not appear in the member name
        /// UnifiedLogCollectionAction. The full short part is
        /// "office365UnifiedLogCollectionAction".
        /// </summary>
        public const string UnifiedLogCollectionAction = "cyverex.graph.office365UnifiedLogCollectionAction";

        public const string ExchangeOnlineLogCollectionAction = "cyverex.graph.exchangeOnlineLogCollectionAction";

        public const string AuditActionConfig = "cyverex.graph.auditActionConfig";

        public const string RunQueryActionConfig = "cyverex.graph.runQueryActionConfig";

        /// <summary>
        /// RunRuleQueryActionConfig is not an extension of RunQueryActionConfig at the string
        /// level, because "Rule" is inserted in the middle: "runRuleQueryActionConfig" against
        /// "runQueryActionConfig".
        /// </summary>
        public const string RunRuleQueryActionConfig = "cyverex.graph.runRuleQueryActionConfig";

        public const string RaiseAlertActionConfig = "cyverex.graph.raiseAlertActionConfig";

        public const string RaiseThreatAlertActionConfig = "cyverex.graph.raiseThreatAlertActionConfig";

        public const string RunRuleScriptActionConfig = "cyverex.graph.runRuleScriptActionConfig";

        /// <summary>
        /// Script sits among the action configs, but its short part is just "script", with no
        /// "ActionConfig" suffix.
        /// </summary>
        public const string Script = "cyverex.graph.script";

        public const string ExportActionConfig = "cyverex.graph.exportActionConfig";

        public const string AgentDeploymentActionConfig = "cyverex.graph.agentDeploymentActionConfig";

        public const string AzureDeploymentActionConfig = "cyverex.graph.azureDeploymentActionConfig";

        public const string RetrieveLogsActionConfig = "cyverex.graph.retrieveLogsActionConfig";

        public const string HtmlExportActionConfig = "cyverex.graph.htmlExportActionConfig";

        public const string CsvExportActionConfig = "cyverex.graph.csvExportActionConfig";

        public const string JsonExportActionConfig = "cyverex.graph.jsonExportActionConfig";

        public const string SendMailActionConfig = "cyverex.graph.sendMailActionConfig";

        public const string SendTeamsActionConfig = "cyverex.graph.sendTeamsActionConfig";

        /// <summary>
        /// SendMailActionConfig, SendMailAlertActionConfig and SendMailNotificationActionConfig
        /// share the start "sendMail". The Teams counterparts, SendTeamsActionConfig and the two at
        /// the end of this group, follow the same pattern with "sendTeams".
        /// </summary>
        public const string SendMailAlertActionConfig = "cyverex.graph.sendMailAlertActionConfig";

        public const string DetectThreatsActionConfig = "cyverex.graph.detectThreatsActionConfig";

        public const string SendMailNotificationActionConfig = "cyverex.graph.sendMailNotificationActionConfig";

        public const string SystemBackupActionConfig = "cyverex.graph.systemBackupActionConfig";

        public const string AccessStoragesActionConfig = "cyverex.graph.accessStoragesActionConfig";

        public const string UploadBackupActionConfig = "cyverex.graph.uploadBackupActionConfig";

        public const string LocalStorageRetentionActionConfig = "cyverex.graph.localStorageRetentionActionConfig";

        public const string BackupDiscoveryActionConfig = "cyverex.graph.backupDiscoveryActionConfig";

        public const string BackupReplicationActionConfig = "cyverex.graph.backupReplicationActionConfig";

        public const string StorageInfoActionConfig = "cyverex.graph.storageInfoActionConfig";

        /// <summary>
        /// "inPlace" is written with a capital "P" here and in InPlaceRestoreActionResult. The DC
        /// settings values above use "inplace" instead.
        /// </summary>
        public const string InPlaceRestoreActionConfig = "cyverex.graph.inPlaceRestoreActionConfig";

        public const string InPlaceRestoreActionResult = "cyverex.graph.inPlaceRestoreActionResult";

        public const string AlternateRestoreActionConfig = "cyverex.graph.alternateRestoreActionConfig";

        public const string AuthoritativeRestoreActionConfig = "cyverex.graph.authoritativeRestoreActionConfig";

        public const string WaitRecoveryStageActionConfig = "cyverex.graph.waitRecoveryStageActionConfig";

        /// <summary>
        /// The member abbreviates "Auth", but the value spells out
        /// "authoritativeSysvolRestoreActionConfig". The short name for GetCyverexFullName must use
        /// the long form.
        /// </summary>
        public const string AuthSysvolRestoreActionConfig = "cyverex.graph.authoritativeSysvolRestoreActionConfig";

        public const string AuthoritativeRestoreActionResult = "cyverex.graph.authoritativeRestoreActionResult";

        public const string RenameComputerActionConfig = "cyverex.graph.renameComputerActionConfig";

        public const string RebootActionConfig = "cyverex.graph.rebootActionConfig";

        public const string UpdateHostActionConfig = "cyverex.graph.updateHostActionConfig";

        public const string NetworkAdapterActionConfig = "cyverex.graph.networkAdapterActionConfig";

        public const string ResetComputerPasswordActionConfig = "cyverex.graph.resetComputerPasswordActionConfig";

        /// <summary>
        /// The short part is "resetKrbtgtPasswordActionConfig". The casing inside "Krbtgt" must be
        /// copied exactly to rebuild the value.
        /// </summary>
        public const string ResetKrbtgtPasswordActionConfig = "cyverex.graph.resetKrbtgtPasswordActionConfig";

        public const string ResetAdminAccountPasswordActionConfig = "cyverex.graph.resetAdminAccountPasswordActionConfig";

        public const string EnableGlobalCatalogActionConfig = "cyverex.graph.enableGlobalCatalogActionConfig";

        public const string DisableGlobalCatalogActionConfig = "cyverex.graph.disableGlobalCatalogActionConfig";

        public const string BackupInfoActionConfig = "cyverex.graph.backupInfoActionConfig";

        public const string BackupInfoActionResult = "cyverex.graph.backupInfoActionResult";

        /// <summary>
        /// Upper-case runs inside a short part stay as written, as in
        /// "configureNetBIOSActionConfig". Only the first character of each short part is lower
        /// case.
        /// </summary>
        public const string ConfigureNetBIOSActionConfig = "cyverex.graph.configureNetBIOSActionConfig";

        public const string ConfigureWindowsUpdateActionConfig = "cyverex.graph.configureWindowsUpdateActionConfig";

        /// <summary>
        /// "installADDSFeatureActionConfig" keeps the capitals after "install".
        /// InstallActiveDirectoryActionConfig, which follows, is a separate literal.
        /// </summary>
        public const string InstallADDSFeatureActionConfig = "cyverex.graph.installADDSFeatureActionConfig";

        public const string InstallActiveDirectoryActionConfig = "cyverex.graph.installActiveDirectoryActionConfig";

        public const string DnsDelegationActionConfig = "cyverex.graph.dnsDelegationActionConfig";

        public const string HostDiscoveryActionConfig = "cyverex.graph.hostDiscoveryActionConfig";

        public const string DnsForwardersActionConfig = "cyverex.graph.dnsForwardersActionConfig";

        public const string PromoteControllerActionConfig = "cyverex.graph.promoteControllerActionConfig";

        public const string DemoteControllerActionConfig = "cyverex.graph.demoteControllerActionConfig";

        public const string UnjoinDomainActionConfig = "cyverex.graph.unjoinDomainActionConfig";

        public const string StartActiveDirectoryActionConfig = "cyverex.graph.startActiveDirectoryActionConfig";

        public const string StartReplicationServiceActionConfig = "cyverex.graph.startReplicationServiceActionConfig";

        public const string CompleteRestoreActionConfig = "cyverex.graph.completeRestoreActionConfig";

        public const string WaitActiveDirectoryActionConfig = "cyverex.graph.waitActiveDirectoryActionConfig";

        public const string RaiseRidPoolActionConfig = "cyverex.graph.raiseRidPoolActionConfig";

        public const string PostRestoreActionConfig = "cyverex.graph.postRestoreActionConfig";

        public const string InitialReplicationActionConfig = "cyverex.graph.initialReplicationActionConfig";

        public const string DisableIsolationActionConfig = "cyverex.graph.disableIsolationActionConfig";

        public const string EnableIsolationActionConfig = "cyverex.graph.enableIsolationActionConfig";

        public const string ResetDomainTrustActionConfig = "cyverex.graph.resetDomainTrustActionConfig";

        public const string MetadataCleanupActionConfig = "cyverex.graph.metadataCleanupActionConfig";

        public const string DnsCleanupActionConfig = "cyverex.graph.dnsCleanupActionConfig";

        public const string SeizeRolesActionConfig = "cyverex.graph.seizeRolesActionConfig";

        /// <summary>
        /// "restartADServicesActionConfig" keeps capital "AD" in the middle of the short part, like
        /// "azureADConnectServer".
        /// </summary>
        public const string RestartADServicesActionConfig = "cyverex.graph.restartADServicesActionConfig";

        public const string AccessBackupActionConfig = "cyverex.graph.accessBackupActionConfig";

        public const string ControllersBackupActionConfig = "cyverex.graph.controllersBackupActionConfig";

        public const string ControllersRecoveryActionConfig = "cyverex.graph.controllersRecoveryActionConfig";

        public const string ForestRecoveryActionConfig = "cyverex.graph.forestRecoveryActionConfig";

        /// <summary>
        /// StandbyForestRecoveryActionConfig and ForestRecoveryActionConfig differ by the leading
        /// "standby". Since both carry the same prefix, a suffix test on
        /// "ForestRecoveryActionConfig" matches both.
        /// </summary>
        public const string StandbyForestRecoveryActionConfig = "cyverex.graph.standbyForestRecoveryActionConfig";

        public const string ForestHealthCheckActionConfig = "cyverex.graph.forestHealthCheckActionConfig";

        public const string PrepareStandbyForestActionConfig = "cyverex.graph.prepareStandbyForestActionConfig";

        /// <summary>
        /// The member StandbySiteRetentionActionConfig holds
        /// "standbyForestRecoveryCompletionActionConfig", a short part that shares none of "Site"
        /// or "Retention". The value cannot be derived from the member name.
        /// </summary>
        public const string StandbySiteRetentionActionConfig = "cyverex.graph.standbyForestRecoveryCompletionActionConfig";

        public const string RecoverySiteShutdownActionConfig = "cyverex.graph.recoverySiteShutdownActionConfig";

        public const string SendTeamsAlertActionConfig = "cyverex.graph.sendTeamsAlertActionConfig";

        public const string SendTeamsNotificationActionConfig = "cyverex.graph.sendTeamsNotificationActionConfig";

        public const string BackupDownloadActionConfig = "cyverex.graph.backupDownloadActionConfig";

        public const string EnsureBitLockerActionConfig = "cyverex.graph.ensureBitLockerActionConfig";

        /// <summary>
        /// LicenseCounterActionConfig ("licenseCounterActionConfig") starts with the short part of
        /// LicenseCounter ("licenseCounter"), so a prefix test on LicenseCounter also matches it.
        /// </summary>
        public const string LicenseCounterActionConfig = "cyverex.graph.licenseCounterActionConfig";

        public const string AggregationRuleActionConfig = "cyverex.graph.aggregationRuleActionConfig";

        /// <summary>
        /// This value says "protectedObjectsCounter…", while the counter value above is
        /// "protectedItemsCounter". The two are not prefixes of one another.
        /// </summary>
        public const string ProtectedObjectsCounterActionConfig = "cyverex.graph.protectedObjectsCounterActionConfig";

        public const string RunQueryActionResult = "cyverex.graph.runQueryActionResult";

        public const string ExportActionResult = "cyverex.graph.exportActionResult";

        public const string ServiceSetting = "cyverex.graph.serviceSetting";

        /// <summary>
        /// ServiceSetting ("serviceSetting") is a prefix of ServiceSettingValue
        /// ("serviceSettingValue"). ProtectedSettingValue does not share that start.
        /// </summary>
        public const string ServiceSettingValue = "cyverex.graph.serviceSettingValue";

        public const string ProtectedSettingValue = "cyverex.graph.protectedSettingValue";

        public const string ComponentSettings = "cyverex.graph.componentSettings";

        public const string TelemetrySettings = "cyverex.graph.telemetrySettings";

        public const string RiskAssessmentSettings = "cyverex.graph.riskAssessmentSettings";

        public const string ProductUpdateSettings = "cyverex.graph.productUpdateSettings";

        public const string LoggingSettings = "cyverex.graph.loggingSettings";

        /// <summary>
        /// EventLogSettings ("eventLogSettings") and ComponentEventLogSettings
        /// ("componentEventLogSettings") are separate literals. An ordinal
        /// EndsWith("eventLogSettings") matches only this one, because the other has a capital "E".
        /// </summary>
        public const string EventLogSettings = "cyverex.graph.eventLogSettings";

        public const string PerfCounterSettings = "cyverex.graph.perfCounterSettings";

        public const string MessageLogSettings = "cyverex.graph.messageLogSettings";

        public const string JobManagerSettings = "cyverex.graph.jobManagerSettings";

        public const string AgentLoggingSettings = "cyverex.graph.agentLoggingSettings";

        public const string AgentRestoreSettings = "cyverex.graph.agentRestoreSettings";

        public const string AgentBackupSettings = "cyverex.graph.agentBackupSettings";

        public const string AgentMiscSettings = "cyverex.graph.agentMiscSettings";

        public const string ComponentEventLogSettings = "cyverex.graph.componentEventLogSettings";

        public const string StorageSettings = "cyverex.graph.storageSettings";

        public const string AuthenticationSettings = "cyverex.graph.authenticationSettings";

        public const string NetworkSettings = "cyverex.graph.networkSettings";

        /// <summary>
        /// Certificate here is "cyverex.graph.certificate". GpoCertificate and the other
        /// certificate names live under "microsoft.ad." with a "gpo" start.
        /// </summary>
        public const string Certificate = "cyverex.graph.certificate";

        public const string ProxySettings = "cyverex.graph.proxySettings";

        public const string ReportingSettings = "cyverex.graph.reportingSettings";

        public const string PowerShellSettings = "cyverex.graph.powerShellSettings";

        /// <summary>
        /// The "PS" in the member name does not appear in the value: OnPremPSSettings holds
        /// "onPremSettings", and CloudPSSettings below holds "cloudSettings".
        /// </summary>
        public const string OnPremPSSettings = "cyverex.graph.onPremSettings";

        public const string CloudPSSettings = "cyverex.graph.cloudSettings";

        public const string DatabaseTableInfo = "cyverex.graph.databaseTableInfo";

        public const string DatabaseIndexInfo = "cyverex.graph.databaseIndexInfo";

        /// <summary>
        /// DatabaseTableInfo, DatabaseIndexInfo and DatabaseSessionInfo share the start "database".
        /// So does DatabaseStorage further down, so a prefix test on "cyverex.graph.database"
        /// matches all four.
        /// </summary>
        public const string DatabaseSessionInfo = "cyverex.graph.databaseSessionInfo";

        public const string QueryObject = "cyverex.graph.queryObject";

        public const string SavedQuery = "cyverex.graph.savedQuery";

        /// <summary>
        /// Report ("report") is a prefix of none of the other report names, because they put their
        /// qualifier first: "entityReport", "genericExportReport", "changeHistoryReport" and
        /// "threatsReport".
        /// </summary>
        public const string Report = "cyverex.graph.report";

        public const string EntityReport = "cyverex.graph.entityReport";

        public const string GenericExportReport = "cyverex.graph.genericExportReport";

        public const string ChangeHistoryReport = "cyverex.graph.changeHistoryReport";

        public const string ThreatsReport = "cyverex.graph.threatsReport";

        public const string MediaObject = "cyverex.graph.mediaObject";

        public const string FileMediaObject = "cyverex.graph.fileMediaObject";

        public const string StructuredType = "cyverex.graph.structuredType";

        /// <summary>
        /// The value is "schemaOperation", not "operation". The short form for GetCyverexFullName
        /// is therefore "schemaOperation".
        /// </summary>
        public const string Operation = "cyverex.graph.schemaOperation";

        public const string EnumType = "cyverex.graph.enumType";

        /// <summary>
        /// SchemaTerm, SchemaProperty and SchemaAnnotation keep the "schema" start from their
        /// member names. NavigationProperty and StructuralProperty do not.
        /// </summary>
        public const string SchemaTerm = "cyverex.graph.schemaTerm";

        public const string SchemaProperty = "cyverex.graph.schemaProperty";

        public const string NavigationProperty = "cyverex.graph.navigationProperty";

        public const string StructuralProperty = "cyverex.graph.structuralProperty";

        public const string SchemaAnnotation = "cyverex.graph.schemaAnnotation";

        public const string PropertyAnnotation = "cyverex.graph.propertyAnnotation";

        public const string NavigationPropertyAnnotation = "cyverex.graph.navigationPropertyAnnotation";

        public const string OperationAnnotation = "cyverex.graph.operationAnnotation";

        public const string TypeAnnotation = "cyverex.graph.typeAnnotation";

        /// <summary>
        /// EffectiveAnnotation keeps the member's word order. The four values after it put the
        /// target before "Effective", for example "propertyEffectiveAnnotation" for
        /// EffectivePropertyAnnotation.
        /// </summary>
        public const string EffectiveAnnotation = "cyverex.graph.effectiveAnnotation";

        public const string EffectivePropertyAnnotation = "cyverex.graph.propertyEffectiveAnnotation";

        /// <summary>
        /// The member abbreviates "Nav", but the value spells out
        /// "navigationPropertyEffectiveAnnotation".
        /// </summary>
        public const string EffectiveNavPropertyAnnotation = "cyverex.graph.navigationPropertyEffectiveAnnotation";

        public const string EffectiveOperationAnnotation = "cyverex.graph.operationEffectiveAnnotation";

        public const string EffectiveTypeAnnotation = "cyverex.graph.typeEffectiveAnnotation";

        public const string Severity = "cyverex.graph.severity";

        public const string SoftLink = "cyverex.graph.softLink";

        public const string WebLink = "cyverex.graph.webLink";

        /// <summary>
        /// CollectionSoftLink ("collectionSoftLink") ends with the short part of SoftLink
        /// ("softLink") but with a capital "S". So an ordinal EndsWith("softLink") matches only
        /// SoftLink.
        /// </summary>
        public const string CollectionSoftLink = "cyverex.graph.collectionSoftLink";

        public const string ContinuousSchedule = "cyverex.graph.continuousSchedule";

        public const string ManagedStorage = "cyverex.graph.managedStorage";

        public const string DatabaseStorage = "cyverex.graph.databaseStorage";

        public const string FileStorage = "cyverex.graph.fileStorage";

        public const string NetworkStorage = "cyverex.graph.networkStorage";

        /// <summary>
        /// The digit in "awsS3Storage" is part of the short part, and the "S" before it is upper
        /// case.
        /// </summary>
        public const string AwsS3Storage = "cyverex.graph.awsS3Storage";

        /// <summary>
        /// LocalFileStorage ("localFileStorage") and FileStorage ("fileStorage") are distinct. The
        /// same holds for LocalDatabaseStorage, SqlDatabaseStorage and DatabaseStorage.
        /// </summary>
        public const string LocalFileStorage = "cyverex.graph.localFileStorage";

        public const string LocalDatabaseStorage = "cyverex.graph.localDatabaseStorage";

        public const string SqlDatabaseStorage = "cyverex.graph.sqlDatabaseStorage";

        public const string BackupSet = "cyverex.graph.backupSet";

        public const string PerformanceCounter = "cyverex.graph.performanceCounter";

        public const string QueryExpression = "cyverex.graph.queryExpression";

        public const string LogicalExpression = "cyverex.graph.logicalExpression";

        /// <summary>
        /// QueryExpression, LogicalExpression and PropertyExpression share only the ending
        /// "Expression". Each needs its own literal when building names.
        /// </summary>
        public const string PropertyExpression = "cyverex.graph.propertyExpression";

        public const string DashboardSettings = "cyverex.graph.dashboardSettings";

        public const string InterfaceSettings = "cyverex.graph.interfaceSettings";

        public const string ObjectCategory = "cyverex.graph.objectCategory";

        /// <summary>
        /// The member abbreviates "Init", but the value spells out "storageInitializationJob".
        /// StorageInitCommand likewise holds "storageInitializationCommand".
        /// </summary>
        public const string StorageInitJob = "cyverex.graph.storageInitializationJob";

        public const string StorageInitCommand = "cyverex.graph.storageInitializationCommand";

        #endregion Root Types

        #region MS Graph Types

        /// <summary>
        /// GetMsGraphFullName("msGraphRoot") reproduces this value. The short part repeats
        /// "msGraph" after the "microsoft.graph." prefix.
        /// </summary>
        public const string MsGraphRoot = "microsoft.graph.msGraphRoot";

        /// <summary>
        /// The member GraphTenant has no "Ms", but the value does: "msGraphTenant".
        /// </summary>
        public const string GraphTenant = "microsoft.graph.msGraphTenant";

        /// <summary>
        /// The value's short part is "msGraphRecycleBin". Compare RecycleBin under the cyverex
        /// prefix and MsAdRecycleBin under the AD prefix: all three are distinct strings.
        /// </summary>
        public const string OfficeRecycleBin = "microsoft.graph.msGraphRecycleBin";

        // User

        public const string MsGraphUser = "microsoft.graph.user";

        public const string MsGraphGroup = "microsoft.graph.group";

        public const string MsGraphOrgContact = "microsoft.graph.orgContact";

        public const string MsGraphAdministrativeUnit = "microsoft.graph.administrativeUnit";

        public const string MsGraphDevice = "microsoft.graph.device";

        /// <summary>
        /// GetMsGraphFullName("directoryObject") gives this value. The same short part under
        /// "microsoft.ad." is MsAdDirectoryObject, and under "cyverex.graph." it is
        /// DirectoryObject.
        /// </summary>
        public const string MsGraphDirectoryObject = "microsoft.graph.directoryObject";

        public const string MsGraphAppRoleAssignment = "microsoft.graph.appRoleAssignment";

        /// <summary>
        /// The short part starts "oAuth2" with a lower-case "o" followed by a capital "A", unlike
        /// the member, which starts with "OAuth2".
        /// </summary>
        public const string MsGraphOAuth2PermissionGrant = "microsoft.graph.oAuth2PermissionGrant";

        public const string MsGraphOrganization = "microsoft.graph.organization";

        public const string MsGraphDirectoryRole = "microsoft.graph.directoryRole";

        public const string MsGraphDirectoryRoleTemplate = "microsoft.graph.directoryRoleTemplate";

        public const string MsGraphDirectorySettingTemplate = "microsoft.graph.directorySettingTemplate";

        /// <summary>
        /// This value is "microsoft.graph.resourceSpecificPermissionGrant". It is unrelated by
        /// prefix to PermissionGrant ("cyverex.graph.permissionGrant") in the SMS-Specific region.
        /// </summary>
        public const string MsGraphResourceSpecificPermissionGrant = "microsoft.graph.resourceSpecificPermissionGrant";

        public const string MsGraphServicePrincipal = "microsoft.graph.servicePrincipal";

        public const string MsGraphApplication = "microsoft.graph.application";

        // Conditional Access/Identity Governance

        public const string MsGraphConditionalAcccessPolicy = "microsoft.graph.conditionalAccessPolicy";

        public const string MsGraphUnifiedRoleEligibilitySchedule = "microsoft.graph.unifiedRoleEligibilitySchedule";

        public const string MsGraphUnifiedRoleAssignmentSchedule = "microsoft.graph.unifiedRoleAssignmentSchedule";

        /// <summary>
        /// The literal is broken onto the next line only for layout. It is still a single constant
        /// string, "unifiedRoleEligibilityScheduleInstance" under the Graph prefix.
        /// </summary>
        public const string MsGraphUnifiedRoleEligibilityScheduleInstance =
            "microsoft.graph.unifiedRoleEligibilityScheduleInstance";

        public const string MsGraphUnifiedRoleAssignmentScheduleInstance =
            "microsoft.graph.unifiedRoleAssignmentScheduleInstance";

        public const string MsGraphUnifiedRoleEligibilityScheduleRequest =
            "microsoft.graph.unifiedRoleEligibilityScheduleRequest";

        /// <summary>
        /// The four schedule values pair "Eligibility" with "Assignment" and "Instance" with
        /// "Request". Each is its own literal, so no one of them is a prefix of another.
        /// </summary>
        public const string MsGraphUnifiedRoleAssignmentScheduleRequest =
            "microsoft.graph.unifiedRoleAssignmentScheduleRequest";

        public const string MsGraphUnifiedRoleDefinition = "microsoft.graph.unifiedRoleDefinition";

        public const string MsGraphUnifiedRoleAssignment = "microsoft.graph.unifiedRoleAssignment";

        public const string MsGraphRoleManagement = "microsoft.graph.roleManagement";

        /// <summary>
        /// The member has capital "RBAC", but the value is "rbacApplication", all lower case.
        /// </summary>
        public const string MsGraphRBACApplication = "microsoft.graph.rbacApplication";

        /// <summary>
        /// The member MsGraphConditionSet holds "conditionalAccessConditionSet". The short part
        /// carries the "conditionalAccess" start the member leaves out.
        /// </summary>
        public const string MsGraphConditionSet = "microsoft.graph.conditionalAccessConditionSet";

        public const string MsGraphConditionalAccessDevices = "microsoft.graph.conditionalAccessDevices";

        /// <summary>
        /// The member says DeviceFilter, but the value is "conditionalAccessFilter", with no
        /// "Device".
        /// </summary>
        public const string MsGraphConditionalAccessDeviceFilter = "microsoft.graph.conditionalAccessFilter";

        public const string MsGraphConditionalAccessPlatforms = "microsoft.graph.conditionalAccessPlatforms";

        public const string MsGraphConditionalAccessGrantControls = "microsoft.graph.conditionalAccessGrantControls";

        public const string MsGraphConditionalAccessSessionControls = "microsoft.graph.conditionalAccessSessionControls";

        public const string MsGraphConditionalAccessGuestsOrExternalUsers =
            "microsoft.graph.conditionalAccessGuestsOrExternalUsers";

        public const string MsGraphConditionalAccessExternalTenants = "microsoft.graph.conditionalAccessExternalTenants";

        public const string MsGraphConditionalAccessAllExternalTenants =
            "microsoft.graph.conditionalAccessAllExternalTenants";

        /// <summary>
        /// ConditionalAccessExternalTenants, ConditionalAccessAllExternalTenants and
        /// ConditionalAccessEnumeratedExternalTenants end alike. Only the first is a prefix of
        /// nothing else, since the other two insert a word before "ExternalTenants".
        /// </summary>
        public const string MsGraphConditionalAccessEnumeratedExternalTenants =
            "microsoft.graph.conditionalAccessEnumeratedExternalTenants";

        /// <summary>
        /// Note the plural "Guests…Users" in MsGraphConditionalAccessGuestsOrExternalUsers against
        /// the singular "Guest…User" here. The two values differ in more than their ending.
        /// </summary>
        public const string MsGraphConditionalAccessGuestOrExternalUserTypes =
            "microsoft.graph.conditionalAccessGuestOrExternalUserTypes";

        public const string MsGraphFederatedIdentityCredential =
            "microsoft.graph.federatedIdentityCredential";

        /// <summary>
        /// The value spells "authenticationContextClassReference" in full, where the member has
        /// "AuthContext".
        /// </summary>
        public const string MsGraphAuthContextClassReference = "microsoft.graph.authenticationContextClassReference";

        /// <summary>
        /// Here the value spells out "authenticationStrengthPolicy".
        /// MsGraphConditionalAccessAuthStrength further down keeps the short "AuthStrength" in its
        /// value.
        /// </summary>
        public const string MsGraphAuthStrengthPolicy = "microsoft.graph.authenticationStrengthPolicy";

        public const string MsGraphAgreement = "microsoft.graph.agreement";

        public const string MsGraphTermsOfUseContainer = "microsoft.graph.termsOfUseContainer";

        public const string MsGraphConditionalAccessRoot = "microsoft.graph.conditionalAccessRoot";

        public const string MsGraphIdentityGovernance = "microsoft.graph.identityGovernance";

        public const string MsGraphNamedLocation = "microsoft.graph.namedLocation";

        public const string MsGraphCountryNamedLocation = "microsoft.graph.countryNamedLocation";

        /// <summary>
        /// CountryNamedLocation and IpNamedLocation both end with "NamedLocation". A case-sensitive
        /// EndsWith("namedLocation") matches only MsGraphNamedLocation.
        /// </summary>
        public const string MsGraphIpNamedLocation = "microsoft.graph.ipNamedLocation";

        public const string MsGraphTeam = "microsoft.graph.team";

        public const string MsGraphChannel = "microsoft.graph.channel";

        public const string MsGraphFileAttachment = "microsoft.graph.fileAttachment";

        public const string MsGraphReferenceAttachment = "microsoft.graph.referenceAttachment";

        public const string MsGraphScopedRoleMembership = "microsoft.graph.scopedRoleMembership";

        public const string MsGraphOnPremisesAgent = "microsoft.graph.onPremisesAgent";

        public const string MsGraphConditionalAccessEntityLink = "microsoft.graph.conditionalAccessEntityLink";

        /// <summary>
        /// The member abbreviates "App", but the value spells out "conditionalAccessApplication".
        /// </summary>
        public const string MsGraphConditionalAcccessApp = "microsoft.graph.conditionalAccessApplication";

        public const string MsGraphConditionalAccessUserAction = "microsoft.graph.conditionalAccessUserAction";

        public const string MsGraphConditionalAccessDeviceState = "microsoft.graph.conditionalAccessDeviceState";

        public const string MsGraphGrantControlsRelationship = "microsoft.graph.grantControlsRelationship";

        /// <summary>
        /// This value is singular, "conditionalAccessExternalTenant", and is a prefix of the plural
        /// "conditionalAccessExternalTenants". A StartsWith test on it matches both.
        /// </summary>
        public const string MsGraphConditionalExternalTenant = "microsoft.graph.conditionalAccessExternalTenant";

        public const string MsGraphConditionalAccessAuthStrength = "microsoft.graph.conditionalAccessAuthStrength";

        // Directory Domains (Entra Connect)

        public const string MsGraphDomain = "microsoft.graph.domain";

        /// <summary>
        /// The literal continues on the next line only for layout, giving
        /// "microsoft.graph.internalDomainFederation".
        /// </summary>
        public const string MsGraphInternalDomainFederation =
            "microsoft.graph.internalDomainFederation";

        public const string MsGraphDomainDnsRecord = "microsoft.graph.domainDnsRecord";

        /// <summary>
        /// DomainDnsRecord and DomainFederationConfig both start with "domain". So a prefix test on
        /// MsGraphDomain's value matches them too.
        /// </summary>
        public const string MsGraphDomainFederationConfig = "microsoft.graph.domainFederationConfig";

        // Authentication Methods

        public const string MsGraphAuthMethod = "microsoft.graph.authenticationMethod";

        public const string MsGraphEmailAuthMethod = "microsoft.graph.emailAuthenticationMethod";

        public const string MsGraphFido2AuthMethod = "microsoft.graph.fido2AuthenticationMethod";

        /// <summary>
        /// The Graph authentication-method values end in "AuthenticationMethod" even where the
        /// member shortens it. This one is "microsoftAuthenticatorAuthenticationMethod".
        /// </summary>
        public const string MsGraphMicrosoftAuthenticatorMethod = "microsoft.graph.microsoftAuthenticatorAuthenticationMethod";

        /// <summary>
        /// The passwordless value contains the whole "microsoftAuthenticatorAuthenticationMethod"
        /// after "passwordless". An ordinal EndsWith test on the previous value's short part also
        /// matches this one.
        /// </summary>
        public const string MsGraphPasswordlessMicrosoftAuthMethod = "microsoft.graph.passwordlessMicrosoftAuthenticatorAuthenticationMethod";

        public const string MsGraphPasswordAuthMethod = "microsoft.graph.passwordAuthenticationMethod";

        public const string MsGraphPhoneAuthMethod = "microsoft.graph.phoneAuthenticationMethod";

        public const string MsGraphSoftwareOathAuthMethod = "microsoft.graph.softwareOathAuthenticationMethod";

        public const string MsGraphTemporaryAccessPassAuthMethod = "microsoft.graph.temporaryAccessPassAuthenticationMethod";

        /// <summary>
        /// The member ends in "AuthentMethod", while the value ends in "AuthenticationMethod":
        /// "windowsHelloForBusinessAuthenticationMethod".
        /// </summary>
        public const string MsGraphWindowsHelloForBusinessAuthentMethod = "microsoft.graph.windowsHelloForBusinessAuthenticationMethod";

        /// <summary>
        /// MsGraphAuthenticationMethodConfig ("authenticationMethodConfig") starts with the short
        /// part of MsGraphAuthMethod ("authenticationMethod"). A prefix test on the latter matches
        /// both.
        /// </summary>
        public const string MsGraphAuthenticationMethodConfig = "microsoft.graph.authenticationMethodConfig";

        public const string MsGraphPermissionScope = "microsoft.graph.permissionScope";

        #endregion MS Graph Types

        #region Ms Graph Model Types

        /// <summary>
        /// Although the region is titled for Graph model types, this value uses the
        /// "cyverex.graph." prefix. It is reached through GetCyverexFullName, not
        /// GetMsGraphFullName.
        /// </summary>
        public const string AppRoleAssignmentDetails = "cyverex.graph.appRoleAssignmentDetails";

        #endregion Ms Graph Model Types

        #region MS AD Types

        // Specialized MS AD Types

        public const string MsAdRoot = "microsoft.ad.msAdRoot";

        /// <summary>
        /// GetMsAdFullName("msAdDomain") gives this value. MsAdDomainDNS uses a different short
        /// part, "domainDNS", with no "msAd" start.
        /// </summary>
        public const string MsAdDomain = "microsoft.ad.msAdDomain";

        public const string MsAdForest = "microsoft.ad.msAdForest";

        public const string MsAdPartition = "microsoft.ad.msAdPartition";

        /// <summary>
        /// The "msAd" start is used only by the five specialized values at the top of this region,
        /// for example "msAdRecycleBin". The other AD names use the plain short part.
        /// </summary>
        public const string MsAdRecycleBin = "microsoft.ad.msAdRecycleBin";

        // MS AD Access Control Entries

        public const string AccessControlEntry = "microsoft.ad.accessControlEntry";

        public const string ObjectAccessControlEntry = "microsoft.ad.objectAccessControlEntry";

        /// <summary>
        /// AccessControlEntry, ObjectAccessControlEntry, CommonAccessControlEntry,
        /// CustomAccessControlEntry and CompoundAccessControlEntry share the ending
        /// "AccessControlEntry". Only the first is lower case at that point.
        /// </summary>
        public const string CommonAccessControlEntry = "microsoft.ad.commonAccessControlEntry";

        public const string SecurityPrincipal = "microsoft.ad.securityPrincipal";

        public const string SecurityDescriptor = "microsoft.ad.securityDescriptor";

        public const string CustomAccessControlEntry = "microsoft.ad.customAccessControlEntry";

        public const string CompoundAccessControlEntry = "microsoft.ad.compoundAccessControlEntry";

        // MS AD Linked Objects

        public const string CompoundLink = "microsoft.ad.compoundLink";

        // MS AD Objects

        public const string MsAdUser = "microsoft.ad.user";

        public const string MsAdComputer = "microsoft.ad.computer";

        public const string MsAdDirectoryObject = "microsoft.ad.directoryObject";

        /// <summary>
        /// "microsoft.ad.group" and "microsoft.graph.group" share the short part "group". Only the
        /// prefix tells them apart.
        /// </summary>
        public const string MsAdGroup = "microsoft.ad.group";

        public const string MsAdTrustedDomain = "microsoft.ad.trustedDomain";

        public const string MsAdDnsNode = "microsoft.ad.dnsNode";

        public const string MsAdDnsZone = "microsoft.ad.dnsZone";

        public const string MsAdOrgUnit = "microsoft.ad.organizationalUnit";

        /// <summary>
        /// "domainDNS" ends with capital "DNS", unlike "dnsNode" and "dnsZone" above, which start
        /// with lower-case "dns".
        /// </summary>
        public const string MsAdDomainDNS = "microsoft.ad.domainDNS";

        public const string MsAdContainer = "microsoft.ad.container";

        public const string MsAdConfiguration = "microsoft.ad.configuration";

        /// <summary>
        /// The short part "dMD" has a lower-case first letter followed by capitals. It must be
        /// passed exactly so to GetMsAdFullName.
        /// </summary>
        public const string MsAdDMD = "microsoft.ad.dMD";

        // Group Policies

        public const string MsAdGroupPolicyContainer = "microsoft.ad.groupPolicyContainer";

        /// <summary>
        /// The member is MsAdWmiFilter, but its value "msWMI_Som" shares only "WMI" with it, and in
        /// different casing.
        /// </summary>
        public const string MsAdWmiFilter = "microsoft.ad.msWMI_Som";

        /// <summary>
        /// "ipsecPolicy" is all lower case, while GpoIPSecPolicy holds "gpoIPSecPolicy". The two
        /// are different strings.
        /// </summary>
        public const string MsAdIpSecPolicy = "microsoft.ad.ipsecPolicy";

        /// <summary>
        /// The underscores and digits in "ms_net_ieee_8023_GroupPolicy" are part of the value. They
        /// must be kept as written when building the name.
        /// </summary>
        public const string MsAdLanPolicy = "microsoft.ad.ms_net_ieee_8023_GroupPolicy";

        public const string MsAdWLanPolicy = "microsoft.ad.ms_net_ieee_80211_GroupPolicy";

        /// <summary>
        /// Each Gpo-named constant in this region has a value starting with "microsoft.ad.gpo".
        /// MsAdGroupPolicyContainer ("groupPolicyContainer") does not.
        /// </summary>
        public const string GpoLink = "microsoft.ad.gpoLink";

        public const string GpoWmiQuery = "microsoft.ad.gpoWmiQuery";

        public const string GpoAccountPolicy = "microsoft.ad.gpoAccountPolicy";

        public const string GpoAuditPolicy = "microsoft.ad.gpoAuditPolicy";

        public const string GpoEventLogPolicy = "microsoft.ad.gpoEventLogPolicy";

        public const string GpoRestrictedGroupPolicy = "microsoft.ad.gpoRestrictedGroupPolicy";

        public const string GpoScriptSetting = "microsoft.ad.gpoScriptSetting";

        public const string GpoScriptsConfigSettings = "microsoft.ad.gpoScriptsConfigSettings";

        public const string GpoSecurityOptions = "microsoft.ad.gpoSecurityOptions";

        public const string GpoSystemService = "microsoft.ad.gpoSystemService";

        public const string GpoUserRightsAssignmentPolicy = "microsoft.ad.gpoUserRightsAssignmentPolicy";

        public const string GpoSecurityFile = "microsoft.ad.gpoSecurityFile";

        public const string GpoSecurityRegistry = "microsoft.ad.gpoSecurityRegistry";

        public const string GpoCapPolicy = "microsoft.ad.gpoCapPolicy";

        public const string GpoFileHashRule = "microsoft.ad.gpoFileHashRule";

        /// <summary>
        /// GpoFileHashRule and GpoFilePathRule differ from GpoHashRule and GpoPathRule, further
        /// down, by the word "File". Each pair holds two distinct values.
        /// </summary>
        public const string GpoFilePathRule = "microsoft.ad.gpoFilePathRule";

        public const string GpoFilePublisherRule = "microsoft.ad.gpoFilePublisherRule";

        public const string GpoEnforcementMode = "microsoft.ad.gpoEnforcementMode";

        public const string GpoNrptGlobalSetting = "microsoft.ad.gpoNrptGlobalSetting";

        public const string GpoNrptRuleSetting = "microsoft.ad.gpoNrptRuleSetting";

        /// <summary>
        /// "gpoQoSPolicy" keeps the mixed casing of "QoS", as does GpoQoSAdvancedSettings.
        /// </summary>
        public const string GpoQoSPolicy = "microsoft.ad.gpoQoSPolicy";

        public const string GpoQoSAdvancedSettings = "microsoft.ad.gpoQoSAdvancedSettings";

        public const string GpoInternetExplorerSettings = "microsoft.ad.gpoInternetExplorerSettings";

        public const string GpoRemoteInstallationSettings = "microsoft.ad.gpoRemoteInstallationSettings";

        public const string GpoIPSecPolicy = "microsoft.ad.gpoIPSecPolicy";

        public const string GpoAdmPolicy = "microsoft.ad.gpoAdmPolicy";

        public const string GpoRegistrySetting = "microsoft.ad.gpoRegistrySetting";

        public const string GpoCertificate = "microsoft.ad.gpoCertificate";

        public const string GpoRootCertificate = "microsoft.ad.gpoRootCertificate";

        public const string GpoRootCertificateSettings = "microsoft.ad.gpoRootCertificateSettings";

        public const string GpoSystemCertificate = "microsoft.ad.gpoSystemCertificate";

        public const string GpoAuditSetting = "microsoft.ad.gpoAuditSetting";

        public const string GpoGlobalSaclSetting = "microsoft.ad.gpoGlobalSaclSetting";

        public const string GpoEnvironmentPreference = "microsoft.ad.gpoEnvironmentPreference";

        public const string GpoFolderPreference = "microsoft.ad.gpoFolderPreference";

        public const string GpoFilePreference = "microsoft.ad.gpoFilePreference";

        public const string GpoIniFilePreference = "microsoft.ad.gpoIniFilePreference";

        public const string GpoRegistryPreference = "microsoft.ad.gpoRegistryPreference";

        public const string GpoSharePreference = "microsoft.ad.gpoSharePreference";

        public const string GpoShortcutPreference = "microsoft.ad.gpoShortcutPreference";

        public const string GpoDevicePreference = "microsoft.ad.gpoDevicePreference";

        public const string GpoDataSourcePreference = "microsoft.ad.gpoDataSourcePreference";

        public const string GpoFolderOptionsPreference = "microsoft.ad.gpoFolderOptionsPreference";

        public const string GpoGlobalFolderOptionsPreference = "microsoft.ad.gpoGlobalFolderOptionsPreference";

        public const string GpoOpenWithPreference = "microsoft.ad.gpoOpenWithPreference";

        public const string GpoScheduledTasksPreference = "microsoft.ad.gpoScheduledTasksPreference";

        /// <summary>
        /// The "V2" in "gpoScheduledTasksV2Preference" is upper case. GpoScheduledTasksPreference
        /// is a separate value without it.
        /// </summary>
        public const string GpoScheduledTasksV2Preference = "microsoft.ad.gpoScheduledTasksV2Preference";

        public const string GpoPrinterPreference = "microsoft.ad.gpoPrinterPreference";

        public const string GpoGlobalPowerOptionPreference = "microsoft.ad.gpoGlobalPowerOptionPreference";

        /// <summary>
        /// GpoGlobalPowerOptionsLegacyXP and GpoPowerSchemeLegacyXP end in capital "XP". The
        /// non-legacy value above uses "gpoGlobalPowerOptionPreference", with singular "Option".
        /// </summary>
        public const string GpoGlobalPowerOptionsLegacyXP = "microsoft.ad.gpoGlobalPowerOptionsLegacyXP";

        public const string GpoPowerSchemeLegacyXP = "microsoft.ad.gpoPowerSchemeLegacyXP";

        public const string GpoRegionalOptionsPreference = "microsoft.ad.gpoRegionalOptionsPreference";

        public const string GpoServicesPreference = "microsoft.ad.gpoServicesPreference";

        public const string GpoIEPreference = "microsoft.ad.gpoIEPreference";

        public const string GpoNetworkOptionsPreference = "microsoft.ad.gpoNetworkOptionsPreference";

        public const string GpoLocalUserSetting = "microsoft.ad.gpoLocalUserSetting";

        public const string GpoLocalGroupSetting = "microsoft.ad.gpoLocalGroupSetting";

        public const string GpoStartMenuSetting = "microsoft.ad.gpoStartMenuSetting";

        public const string GpoDriveMapPreference = "microsoft.ad.gpoDriveMapPreference";

        public const string GpoCertificateTrustList = "microsoft.ad.gpoCertificateTrustList";

        public const string GpoAutoEnrollmentSettings = "microsoft.ad.gpoAutoEnrollmentSettings";

        public const string GpoAutomaticCertificate = "microsoft.ad.gpoAutomaticCertificate";

        public const string GpoCertificateSettingsNetworkRetrieval = "microsoft.ad.gpoCertificateSettingsNetworkRetrieval";

        public const string GpoCertificateSettingsRevocation = "microsoft.ad.gpoCertificateSettingsRevocation";

        public const string GpoCertificateSettingsStores = "microsoft.ad.gpoCertificateSettingsStores";

        public const string GpoCertificateSettingsTrustedPublishers = "microsoft.ad.gpoCertificateSettingsTrustedPublishers";

        /// <summary>
        /// "gpoEFSRecoveryAgent" and "gpoEFSSettings" keep "EFS" in capitals after the "gpo" start.
        /// </summary>
        public const string GpoEFSRecoveryAgent = "microsoft.ad.gpoEFSRecoveryAgent";

        public const string GpoEFSSettings = "microsoft.ad.gpoEFSSettings";

        public const string GpoKeyRoamingSettings = "microsoft.ad.gpoKeyRoamingSettings";

        public const string GpoSoftwareRestrictionGeneralProperties = "microsoft.ad.gpoSoftwareRestrictionGeneralProperties";

        public const string GpoHashRule = "microsoft.ad.gpoHashRule";

        public const string GpoPathRule = "microsoft.ad.gpoPathRule";

        public const string GpoCertificateRule = "microsoft.ad.gpoCertificateRule";

        public const string GpoInternetZoneRule = "microsoft.ad.gpoInternetZoneRule";

        public const string GpoFirewallRule = "microsoft.ad.gpoFirewallRule";

        public const string GpoFirewallGlobalSettings = "microsoft.ad.gpoFirewallGlobalSettings";

        public const string GpoConnectionSecurityRule = "microsoft.ad.gpoConnectionSecurityRule";

        public const string GpoProfileSettings = "microsoft.ad.gpoProfileSettings";

        public const string GpoConnectionSecurityAuthenticationSet = "microsoft.ad.gpoConnectionSecurityAuthenticationSet";

        public const string GpoConnectionSecurityPhase1CryptographicSet = "microsoft.ad.gpoConnectionSecurityPhase1CryptographicSet";

        /// <summary>
        /// The phase numbers are part of the short parts,
        /// "gpoConnectionSecurityPhase1CryptographicSet" and
        /// "gpoConnectionSecurityPhase2CryptographicSet". The two differ only in that digit.
        /// </summary>
        public const string GpoConnectionSecurityPhase2CryptographicSet = "microsoft.ad.gpoConnectionSecurityPhase2CryptographicSet";

        public const string GpoNapTracingSettings = "microsoft.ad.gpoNapTracingSettings";

        public const string GpoNapEnforcementClientSettings = "microsoft.ad.gpoNapEnforcementClientSettings";

        public const string GpoNapUISettings = "microsoft.ad.gpoNapUISettings";

        /// <summary>
        /// The casing "NHra" inside "gpoNapNHraRequestPolicySettings" must be kept exactly for an
        /// ordinal match.
        /// </summary>
        public const string GpoNapNHraRequestPolicySettings = "microsoft.ad.gpoNapNHraRequestPolicySettings";

        public const string GpoTrustedServerGroupSettings = "microsoft.ad.gpoTrustedServerGroupSettings";

        public const string GpoWLanPolicy = "microsoft.ad.gpoWLanPolicy";

        /// <summary>
        /// GpoLanPolicy and GpoWLanPolicy are distinct from MsAdLanPolicy and MsAdWLanPolicy, whose
        /// values use the underscored short parts near the top of this group.
        /// </summary>
        public const string GpoLanPolicy = "microsoft.ad.gpoLanPolicy";

        #endregion MS AD Types

        #region MSExchange

        /// <summary>
        /// The "microsoft.exo." values are written out in full. ExchangeUser ("microsoft.exo.user")
        /// shares its short part with MsAdUser and MsGraphUser.
        /// </summary>
        public const string ExchangeRoot = "microsoft.exo.exchangeRoot";

        public const string MailboxPermissionEntry = "microsoft.exo.mailboxPermissionEntry";

        public const string ExchangePermissionEntry = "microsoft.exo.exchangePermissionEntry";

        /// <summary>
        /// ExchangeMailbox ("mailbox") is not a prefix of CasMailbox ("casMailbox"). But it is a
        /// prefix of "mailboxPermission" and "mailboxPermissionEntry".
        /// </summary>
        public const string ExchangeMailbox = "microsoft.exo.mailbox";

        public const string ExchangeRecipient = "microsoft.exo.recipient";

        public const string ExchangeUser = "microsoft.exo.user";

        public const string CasMailbox = "microsoft.exo.casMailbox";

        public const string MailboxPermission = "microsoft.exo.mailboxPermission";

        /// <summary>
        /// MailboxPermission and RecipientPermission have no "Entry" suffix. MailboxPermissionEntry
        /// and ExchangePermissionEntry are separate values.
        /// </summary>
        public const string RecipientPermission = "microsoft.exo.recipientPermission";

        public const string ExchangePlace = "microsoft.exo.place";

        public const string CalendarProcessing = "microsoft.exo.calendarProcessing";

        /// <summary>
        /// GenericHashTable is "microsoft.exo.genericHashTable", with a capital "T" in "HashTable".
        /// </summary>
        public const string GenericHashTable = "microsoft.exo.genericHashTable";

        #endregion MSExchange

        #region Azure RM

        /// <summary>
        /// The "cyverex.azureRM." prefix differs from "cyverex.graph.", so GetCyverexFullName
        /// cannot produce these two values.
        /// </summary>
        public const string AzureRoleAssignment = "cyverex.azureRM.azureRoleAssignment";

        /// <summary>
        /// The prefix segment "azureRM" has capitals, so an ordinal StartsWith("cyverex.azurerm.")
        /// fails. StartsWith("cyverex.") matches both these values and every "cyverex.graph."
        /// value.
        /// </summary>
        public const string AzureRoleDefinition = "cyverex.azureRM.azureRoleDefinition";

        #endregion Azure RM

        #region Common Types

        /// <summary>
        /// Unknown is the only value in the catalogue with no dot, so splitting it on "." gives a
        /// single segment and no prefix.
        /// </summary>
        public const string Unknown = "unknown";

        #endregion Common Types

        #region SMS-Specific Types

        /// <summary>
        /// ArchiveDatabase uses the "cyverex.graph." prefix like the root types, so
        /// GetCyverexFullName("archiveDatabase") yields it.
        /// </summary>
        public const string ArchiveDatabase = "cyverex.graph.archiveDatabase";

        /// <summary>
        /// RoleAssignmentDetails ("roleAssignmentDetails") differs from AppRoleAssignmentDetails
        /// ("appRoleAssignmentDetails") by the leading "app". Both carry the "cyverex.graph."
        /// prefix.
        /// </summary>
        public const string RoleAssignmentDetails = "cyverex.graph.roleAssignmentDetails";

        public const string RiskAssessmentAlertRule = "cyverex.graph.riskAssessmentAlertRule";

        public const string RiskAlert = "cyverex.graph.riskAlert";

        /// <summary>
        /// RiskAlert and ChangeAlert end in "Alert", and RiskAssessmentAlertRule and
        /// ChangeAlertRule end in "AlertRule", just as Alert and AlertRule do in the root region.
        /// </summary>
        public const string ChangeAlert = "cyverex.graph.changeAlert";

        public const string ChangeAlertRule = "cyverex.graph.changeAlertRule";
        /// <summary>
        /// This value carries the "microsoft.graph." prefix even though it sits among
        /// cyverex-specific names. GetMsGraphFullName("assignedLicense") reproduces it.
        /// </summary>
        public const string AssignedLicense = "microsoft.graph.assignedLicense";

        /// <summary>
        /// AssignedPlan, like AssignedLicense, uses "microsoft.graph.", so
        /// GetMsGraphFullName("assignedPlan") reproduces it despite its place in this region.
        /// </summary>
        public const string AssignedPlan = "microsoft.graph.assignedPlan";

        public const string PermissionGrant = "cyverex.graph.permissionGrant";

        /// <summary>
        /// PermissionGrant ("permissionGrant") is a prefix of PermissionGrantEntity
        /// ("permissionGrantEntity"), so StartsWith on the former also matches the latter.
        /// </summary>
        public const string PermissionGrantEntity = "cyverex.graph.permissionGrantEntity";

        public const string ResourceAccess = "cyverex.graph.resourceAccess";

        /// <summary>
        /// ResourceAccess and PreAuthorizedApplication use "cyverex.graph.", not the Graph prefix.
        /// GetCyverexFullName is the helper that rebuilds them.
        /// </summary>
        public const string PreAuthorizedApplication = "cyverex.graph.preAuthorizedApplication";

        /// <summary>
        /// ProductInstallationJob ends in "Job" like the root-region jobs, but it is declared in
        /// this region.
        /// </summary>
        public const string ProductInstallationJob = "cyverex.graph.productInstallationJob";

        #endregion SMS-Specific Types

        /// <summary>
        /// Builds a qualified name by putting "cyverex.graph." in front of the short name, with no
        /// check of its own. For example, GetCyverexFullName("backupJob") gives
        /// "cyverex.graph.backupJob", the same string as BackupJob. The short name must keep the
        /// exact casing of the constant, so "BackupJob" gives "cyverex.graph.BackupJob", which an
        /// ordinal comparison will not match. A null short name is interpolated as an empty string,
        /// which gives the bare prefix "cyverex.graph.". An already qualified name gets the prefix
        /// added a second time.
        /// </summary>
        public static string GetCyverexFullName(this string shortName) => $"cyverex.graph.{shortName}";

        /// <summary>
        /// Unlike GetCyverexFullName, this is not an extension method, so it is called as
        /// TypeNames.GetMsGraphFullName(name). It does no checks: GetMsGraphFullName("user") gives
        /// MsGraphUser, and a null argument gives the bare "microsoft.graph.". Its result is
        /// computed at run time, so unlike the constants it cannot appear in switch case labels or
        /// attribute arguments.
        /// </summary>
        public static string GetMsGraphFullName(string shortName) => $"microsoft.graph.{shortName}";

        /// <summary>
        /// Puts "microsoft.ad." in front of the short name. For example,
        /// GetMsAdFullName("organizationalUnit") gives MsAdOrgUnit and "msWMI_Som" gives
        /// MsAdWmiFilter. Casing and underscores must be passed through as they are. No helper
        /// covers the "microsoft.exo." or "cyverex.azureRM." prefixes, and none covers Unknown.
        /// </summary>
        public static string GetMsAdFullName(string shortName) => $"microsoft.ad.{shortName}";
    }
}
