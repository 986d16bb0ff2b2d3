/*
 * Table name strings used by the storage layer, one constant per table. Each value is spelled
 * exactly like its field name. Because the fields are const, the strings are copied into every
 * compiled caller, so a changed value takes effect only where callers are rebuilt. The blank lines
 * between groups mean nothing to the compiler.
 */
namespace Cyverex.ServiceManager.Storage.Contracts;

public static class TableName
{
    public const string Tenants = "Tenants";
    public const string Credentials = "Credentials";
    public const string Domains = "Domains";
    public const string LinkDefinition = "LinkDefinition";
    public const string Links = "Links";
    /// <summary>
    /// Global holds the metadata record that IDatabaseMetadata.ReadMetadataRecordAsync reads, as
    /// stated in that method's doc comment.
    /// </summary>
    public const string Global = "Global";
    public const string Partitions = "Partitions";
    public const string CheckPoints = "CheckPoints";
    /// <summary>
    /// History names share the History prefix and suffix, so searches for these tables should match
    /// both spellings.
    /// </summary>
    public const string HistoryLinks = "HistoryLinks";
    public const string HistoryRecords = "HistoryRecords";
    public const string RecreateHistory = "RecreateHistory";
    public const string RestoreHistory = "RestoreHistory";
    public const string AuditLog = "AuditLog";
    public const string Jobs = "Jobs";
    public const string JobSettings = "JobSettings";
    public const string JobHistory = "JobHistory";
    public const string ActionHistory = "ActionHistory";
    public const string Messages = "Messages";
    public const string RulesHistory = "RulesHistory";
    public const string Principals = "Principals";
    public const string Accounts = "Accounts";
    public const string Roles = "Roles";
    public const string Alerts = "Alerts";
    public const string Rules = "Rules";
    public const string Connectors = "Connectors";
    public const string NotificationRules = "NotificationRules";
    public const string NotificationChannels = "NotificationChannels";
    public const string SyncServers = "SyncServers";
    public const string RetentionRules = "RetentionRules";
    public const string Subscriptions = "Subscriptions";
    public const string Counters = "Counters";
    public const string AggregationRules = "AggregationRules";
    public const string Settings = "Settings";
    public const string Queries = "Queries";
    public const string Categories = "Categories";
    public const string MaintenanceSettings = "MaintenanceSettings";
    public const string Reports = "Reports";
    public const string ProfileElements = "ProfileElements";
    public const string UISettings = "UISettings";
    public const string Agents = "Agents";
    public const string ManagedHosts = "ManagedHosts";
    public const string Storages = "Storages";
    public const string BackupSets = "BackupSets";
    public const string AgentTasks = "AgentTasks";
    public const string ExternalLinks = "ExternalLinks";
    public const string RecycleBin = "RecycleBin";
    public const string Controllers = "Controllers";
    public const string BackupForests = "BackupForests";
    public const string ManagedSubscriptions = "ManagedSubscriptions";
    public const string RecoverySites = "RecoverySites";
    public const string Scripts = "Scripts";


    /// <summary>
    /// Schema metadata is split into separate tables for types, enums, operations, properties,
    /// navigation properties, terms and annotation values.
    /// </summary>
    public const string SchemaTypes = "SchemaTypes";
    public const string SchemaEnums = "SchemaEnums";
    public const string SchemaOperations = "SchemaOperations";
    public const string SchemaProperties = "SchemaProperties";
    public const string SchemaNavProperties = "SchemaNavProperties";
    public const string SchemaTerms = "SchemaTerms";
    public const string SchemaAnnotationValues = "SchemaAnnotationValues";
    /// <summary>
    /// Initiators, TargetObjects, ObjectTypes and ModifiedProperties each have a matching ViewName
    /// constant, such as InitiatorsView. ViewName builds those names from its own field names, not
    /// from these, so renaming one side does not change the other.
    /// </summary>
    public const string Initiators = "Initiators";
    public const string TargetObjects = "TargetObjects";
    public const string ObjectTypes = "ObjectTypes";
    public const string ModifiedProperties = "ModifiedProperties";
    
    public const string Locations = "Locations";
    public const string AuxiliaryFiles = "AuxiliaryFiles";

    /// <summary>
    /// Table for archive database entries.
    /// </summary>
    public const string ArchiveDatabases = "ArchiveDatabases";

    public const string StorageJobs = "StorageJobs";

    public const string StorageCommands = "StorageCommands";

    /// <summary>
    /// Product installation jobs and their messages are kept in two separate tables.
    /// </summary>
    public const string ProductInstallationJobs = "ProductInstallationJobs";
    public const string ProductInstallationMessages = "ProductInstallationMessages";
}
