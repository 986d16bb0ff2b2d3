/*
 * String constants for namespaces, the container name, and navigation and collection segment
 * names. Several distinct constants hold the same string, for example Settings and RootSettings,
 * so a value alone does not tell which constant it came from. Some values are slash-separated
 * multi-segment paths with no leading or trailing slash. Being const, every value is compiled into
 * callers, so changing one means rebuilding those callers.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Constants;

public static class GraphNames
{
    /// <summary>
    /// Functions builds its cyverex.graph FullName values on this prefix: "cyverex.graph" + "." +
    /// "getDate" gives Functions.GetDate.FullName.
    /// </summary>
    public const string DefaultNamespace = "cyverex.graph";
    public const string SchemaNamespace = "cyverex.schema";
    public const string DefaultContainer = "ServiceManager";
    /// <summary>
    /// Unlike the lowercase dotted namespaces above, this one is PascalCase with a version segment,
    /// so it has to be copied exactly for case-sensitive comparisons.
    /// </summary>
    public const string AnnotationsNamespace = "Cyverex.Schema.V1";

    /// <summary>
    /// From here on the values are mostly single lowercase-first segments, except where a value
    /// contains slashes.
    /// </summary>
    public const string Root = "root";
    public const string Configuration = "configuration";
    /// <summary>
    /// Same string as RootSettings.
    /// </summary>
    public const string Settings = "settings";
    public const string Statistics = "statistics";
    public const string Alerting = "alerting";
    public const string History = "history";
    public const string ChangeAudit = "changeAudit";
    public const string Authority = "authority";
    public const string Runtime = "runtime";

    public const string Schema = "schema";
    public const string Dictionary = "dictionary";
    public const string ExternalLinks = "externalLinks";

    public const string Recovery = "recovery";
    public const string Archive = "archive";

    // Risk Assessment.
    public const string RiskAssessment = "riskAssessment";

    // Ui
    public const string UserInterface = "userInterface";

    // System
    public const string System = "system";
    public const string ManagedTenants = "managedTenants";
    public const string ConnectionCredentials = "connectionCredentials";
    public const string ManagedDomains = "managedDomains";
    public const string ManagedSystems = "managedSystems";
    public const string ManagedHosts = "managedHosts";
    /// <summary>
    /// Singular agent, distinct from the plural Agents value.
    /// </summary>
    public const string ManagedHostAgent = "agent";
    public const string Agents = "agents";
    public const string ManagedSubscriptions = "managedSubscriptions";

    public const string RecoverySites = "recoverySites";
    public const string SyncServers = "syncServers";

    public const string Jobs = "jobs";
    public const string JobSettings = "jobSettings";
    public const string ExecutionHistory = "executionHistory";
    public const string ChangeRecords = "changeRecords";

    public const string AuditLog = "auditLog";

    public const string Partitions = "partitions";
    public const string Subscriptions = "subscriptions";
    public const string SavedQueries = "savedQueries";
    /// <summary>
    /// The value is eventCategories. Inside GraphNames the simple name Categories means this
    /// constant, not the Constants.Categories class, which must be qualified there.
    /// </summary>
    public const string Categories = "eventCategories";
    public const string DeletedItems = "deletedItems";

    public const string AuxiliaryFiles = "auxiliaryFiles";

    public const string Counters = "counters";

    public const string AggregationRules = "aggregationRules";

    public const string RootSettings = "settings";
    public const string Admins = "admins";
    public const string Roles = "roles";
    public const string Principals = "principals";
    public const string Accounts = "accounts";

    public const string ProfileElements = "profileElements";

    public const string Types = "types";
    public const string Operations = "operations";
    public const string StructuralProperties = "structuralProperties";
    public const string NavigationProperties = "navigationProperties";
    public const string Terms = "terms";
    public const string Annotations = "annotations";
    public const string EnumTypes = "enumTypes";

    /// <summary>
    /// Differs from MsExoNativeNamespace only by case; a case-insensitive comparison treats the two
    /// as equal.
    /// </summary>
    public const string Exchange = "exchange";
    public const string ServiceSettings = "serviceSettings";
    public const string Reports = "reports";
    /// <summary>
    /// Alerts and Rules hold the same strings as RiskAssessmentAlerts and RiskAssessmentRules.
    /// </summary>
    public const string Alerts = "alerts";
    public const string Rules = "rules";
    public const string Connectors = "connectors";
    public const string NotificationRules = "notificationRules";

    public const string BackupSets = "backupSets";
    /// <summary>
    /// BackupControllers is just "controllers", and BackupForests has the same "forests" value as
    /// MsAdForests.
    /// </summary>
    public const string BackupControllers = "controllers";
    public const string BackupPlans = "backupPlans";

    public const string RecoveryPlans = "recoveryPlans";
    public const string Storages = "storages";
    public const string BackupForests = "forests";
    public const string Scripts = "scripts";

    /// <summary>
    /// MsGraph is the segment name, while MsGraphRootType adds Root, in the same way MsAdRootType
    /// pairs with MsAdSingletonName.
    /// </summary>
    public const string MsGraph = "msGraph";
    public const string MsGraphRootType = "msGraphRoot";

    public const string MsGraphRecycleBin = "msGraphRecycleBin";

    /// <summary>
    /// Unlike the MsExo values, these collection segments are plural.
    /// </summary>
    public const string MsGraphTenants = "tenants";
    public const string MsGraphUsers = "users";
    public const string MsGraphGroups = "groups";
    public const string MsGraphAdministrativeUnits = "administrativeUnits";
    public const string MsGraphServicePrincipals = "servicePrincipals";
    public const string MsGraphApplications = "applications";
    public const string MsGraphApplicationTemplates = "applicationTemplates";
    public const string MsGraphOAuth2PermissionGrants = "oauth2PermissionGrants";

    /// <summary>
    /// Multi-segment relative paths: MsGraphPolicies and MsGraphLocations start at
    /// conditionalAccess, while MsGraphAuthContexts starts one level higher at identity.
    /// </summary>
    public const string MsGraphPolicies = "conditionalAccess/policies";
    public const string MsGraphLocations = "conditionalAccess/namedLocations";
    public const string MsGraphAuthContexts = "identity/conditionalAccess/authenticationContextClassReferences";
    public const string MsGraphAgreements = "identityGovernance/termsOfUse/agreements";
    public const string MsGraphAuthenticationStrengthPolicies = "policies/authenticationStrengthPolicies";

    public const string MsGraphAuthMethods = "authentication/methods";
    /// <summary>
    /// Its first segment, reports, is the same string as Reports.
    /// </summary>
    public const string MsGraphUserRegistrationDetails = "reports/authenticationMethods/userRegistrationDetails";

    public const string MsGraphSynchronizationJobs = "synchronization/jobs";

    /// <summary>
    /// Both cloud sync paths share the onPremisesPublishingProfiles/provisioning prefix and differ
    /// only in the last segment.
    /// </summary>
    public const string MsGraphCloudSyncResources = "onPremisesPublishingProfiles/provisioning/publishedResources";
    public const string MsGraphCloudSyncAgents = "onPremisesPublishingProfiles/provisioning/agents";

    public const string MsGraphTeams = "teams";
    public const string MsGraphContacts = "contacts";

    public const string MsGraphInvitations = "invitations";

    public const string MsGraphDirectoryRoles = "directoryRoles";
    public const string MsGraphDirectoryRoleTemplates = "directoryRoleTemplates";
    /// <summary>
    /// Same string as MsAdDirectoryObjects.
    /// </summary>
    public const string MsGraphDirectoryObjects = "directoryObjects";
    public const string MsGraphSubscribedSkus = "subscribedSkus";
    public const string MsGraphOrganization = "organization";
    /// <summary>
    /// Same string as MsAdDomains.
    /// </summary>
    public const string MsGraphDomains = "domains";
    public const string MsGraphTenantRelationships = "tenantRelationships";

    /// <summary>
    /// Prefix of the TenantInfo FullName values in Functions.
    /// </summary>
    public const string MsGraphNamespace = "microsoft.graph";

    /// <summary>
    /// Prefix of Functions.LinkContains.FullName.
    /// </summary>
    public const string MsAdNamespace = "microsoft.ad";
    public const string MsAdSingletonName = "msAd";
    /// <summary>
    /// The type names carry the msAd prefix, while the collection segments below (domains, forests,
    /// directoryObjects) carry none and so equal the MsGraph and backup constants.
    /// </summary>
    public const string MsAdRootType = "msAdRoot";
    public const string MsAdDomainType = "msAdDomain";
    public const string MsAdForestType = "msAdForest";
    public const string MsAdPartitionType = "msAdPartition";
    public const string MsAdDomains = "domains";
    public const string MsAdForests = "forests";
    public const string MsAdDirectoryObjects = "directoryObjects";

    public const string MsExoNativeNamespace = "Exchange";
    /// <summary>
    /// The microsoft.exo segment names below are singular, such as mailbox and user, unlike the
    /// plural MsGraph collections.
    /// </summary>
    public const string MsExoNamespace = "microsoft.exo";
    public const string MsExoMailboxes = "mailbox";
    public const string MsExoCasMailboxes = "casMailbox";
    public const string MsExoUsers = "user";
    public const string MsExoRecipients = "recipient";
    public const string MsExoPlace = "place";
    public const string MsExoCalendarProcessing = "calendarProcessing";
    public const string MsExoRecipientPermission = "recipientPermission";
    public const string MsExoMailboxPermission = "mailboxPermission";

    /// <summary>
    /// This namespace is prefixed "cyverex.", unlike the other vendor namespaces.
    /// </summary>
    public const string AzureNamespace = "cyverex.azureRM";

    public const string ExecutionRecordMessages = "messages";

    public const string ArchiveDatabases = "databases";

    /// <summary>
    /// The Navigation variants hold only the last segment; the matching non-Navigation constants
    /// prefix roleManagement/directory/, so MsGraphRoleEligibilityScheduleInstances equals
    /// "roleManagement/directory/" + MsGraphRoleEligibilityScheduleInstancesNavigation.
    /// </summary>
    public const string MsGraphRoleEligibilityScheduleInstancesNavigation = "roleEligibilityScheduleInstances";
    public const string MsGraphRoleAssignmentScheduleInstancesNavigation = "roleAssignmentScheduleInstances";
    /// <summary>
    /// All role management paths share the roleManagement/directory/ prefix.
    /// </summary>
    public const string MsGraphRoleDefinitions = "roleManagement/directory/roleDefinitions";
    public const string MsGraphRoleEligibilitySchedules = "roleManagement/directory/roleEligibilitySchedules";
    public const string MsGraphRoleAssignmentSchedules = "roleManagement/directory/roleAssignmentSchedules";
    public const string MsGraphRoleEligibilityScheduleRequests = "roleManagement/directory/roleEligibilityScheduleRequests";
    public const string MsGraphRoleAssignmentScheduleRequests = "roleManagement/directory/roleAssignmentScheduleRequests";

    public const string MsGraphRoleEligibilityScheduleInstances = "roleManagement/directory/roleEligibilityScheduleInstances";
    public const string MsGraphRoleAssignmentScheduleInstances = "roleManagement/directory/roleAssignmentScheduleInstances";
    public const string MsGraphRoleAssignments = "roleManagement/directory/roleAssignments";

    /// <summary>
    /// Same values as Alerts and Rules.
    /// </summary>
    public const string RiskAssessmentAlerts = "alerts";
    public const string RiskAssessmentRules = "rules";
}
