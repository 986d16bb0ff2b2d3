/*
 * Holds the path strings used to address parts of a service graph, and helpers that join segments
 * into such paths. Top-level segment names are constants, and deeper paths are static readonly
 * strings built from them by interpolation, so each is built once when the type initializes. The
 * BuildAdEntity overloads pick a forests or a domains prefix and pass the segments to the params
 * Build, which cuts the path at the first null segment. The IEnumerable overloads of Build join
 * every segment as given, and RemoveChild uses them to drop the last segment.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyverex.ServiceManager.Provider.Contracts
{
    public static class GraphPath
    {
        /// <summary>
        /// Single-segment names that prefix the composed paths below; renaming one changes every
        /// path built from it, e.g. Configuration feeds Domains as "configuration/managedDomains".
        /// </summary>
        public const string Root = "root";
        public const string Configuration = "configuration";
        public const string Settings = "settings";
        public const string Statistics = "statistics";
        public const string Alerting = "alerting";
        public const string History = "history";
        public const string Authority = "authority";
        public const string Schema = "schema";
        public const string Dictionary = "dictionary";
        public const string ExternalLinks = "externalLinks";
        public const string Recovery = "recovery";
        public const string Archive = "archive";
        public const string RiskAssessment = "riskAssessment";
        public const string ChangeAudit = "changeAudit";
        public const string UserInterface = "userInterface";
        public const string System = "system";
        public const string Undefined = "undefined";

        public static readonly string Domains = $"{Configuration}/managedDomains";
        public static readonly string Credentials = $"{Configuration}/connectionCredentials";
        public static readonly string Tenants = $"{Configuration}/managedTenants";
        public static readonly string ManagedSystems = $"{Configuration}/managedSystems";
        public static readonly string ManagedHosts = $"{Configuration}/managedHosts";
        public static readonly string Agents = $"{Configuration}/agents";
        public static readonly string RecoverySites = $"{Recovery}/recoverySites";
        public static readonly string ManagedSubscriptions = $"{Configuration}/managedSubscriptions";
        public static readonly string Jobs = $"{Configuration}/jobs";
        public static readonly string JobSettings = $"{Configuration}/jobSettings";
        public static readonly string RetentionRules = $"{Configuration}/retentionRules";
        public static readonly string SyncServers = $"{Configuration}/syncServers";
        public static readonly string AuxiliaryFiles = $"{Configuration}/auxiliaryFiles";


        public static readonly string Subscriptions = $"{Settings}/subscriptions";
        public static readonly string Principals = $"{Authority}/principals";
        public static readonly string Accounts = $"{Authority}/accounts";
        public static readonly string ProfileElements = $"{Authority}/profileElements";
        public static readonly string Admins = $"{Settings}/admins";
        public static readonly string Roles = $"{Authority}/roles";
        public static readonly string ChangeRecords = $"{History}/changeRecords";
        public static readonly string ExecutionHistory = $"{History}/executionHistory";
        public static readonly string AuditLog = $"{History}/auditLog";
        public static readonly string Partitions = $"{History}/partitions";
        public static readonly string Checkpoints = $"{History}/checkpoints";
        public static readonly string RecreateHistory = $"{History}/creationHistory";
        public static readonly string ActionHistory = $"{History}/actionHistory";
        public static readonly string Messages = $"{History}/messages";
        public static readonly string RestoreHistory = $"{History}/restoreHistory";
        public static readonly string Reports = $"{History}/reports";
        /// <summary>
        /// These four are plain literals with no placeholders, so they do not depend on any
        /// constant above.
        /// </summary>
        public static readonly string MsGraphTenants = $"msGraph/tenants";
        public static readonly string MsAdDomains = $"msAd/domains";
        public static readonly string MsAdForests = $"msAd/forests";
        public static readonly string MsAdControllers = $"msAd/controllers";

        public static readonly string Alerts = $"{Alerting}/alerts";
        public static readonly string AlertRules = $"{Alerting}/rules";
        public static readonly string AlertConnectors = $"{Alerting}/connectors";
        public static readonly string RulesExecutionHistory = $"{Alerting}/executionHistory";
        public static readonly string NotificationRules = $"{Alerting}/notificationRules";

        public static readonly string Counters = $"{Statistics}/counters";
        public static readonly string AggregationRules = $"{Statistics}/aggregationRules";

        public static readonly string RootSettings = $"{Root}/{Settings}";
        public static readonly string Queries = $"{Configuration}/savedQueries";
        public static readonly string Categories = $"{Configuration}/eventCategories";

        public static readonly string Types = $"{Schema}/types";
        public static readonly string EnumTypes = $"{Schema}/enumTypes";
        public static readonly string StructuralProperties = $"{Schema}/structuralProperties";
        public static readonly string NavigationProperties = $"{Schema}/navigationProperties";
        public static readonly string Terms = $"{Schema}/terms";
        public static readonly string Annotations = $"{Schema}/annotations";
        public static readonly string Operations = $"{Schema}/operations";

        /// <summary>
        /// Must stay above the settings paths that use it: static readonly fields initialize in
        /// textual order, and interpolating a field that is still null inserts empty text, so if
        /// this line moved below them those paths would start with "/" followed by the id.
        /// </summary>
        public static readonly string ServiceSettings = $"{Settings}/serviceSettings";
        public static readonly string DeletedItems = $"{Configuration}/deletedItems";
        public static readonly string ExternalEntities = $"{ExternalLinks}/entities";
        public static readonly string IterfaceSettings = $"{UserInterface}/settings";
        public static readonly string SystemAlerts = $"{System}/alerts";

        public static readonly string BackupSets = $"{Recovery}/backupSets";
        public static readonly string BackupControllers = $"{Recovery}/controllers";
        public static readonly string BackupPlans = $"{Recovery}/backupPlans";
        public static readonly string RecoveryPlans = $"{Recovery}/recoveryPlans";
        public static readonly string Storages = $"{Recovery}/storages";
        public static readonly string BackupForests = $"{Recovery}/forests";

        public static readonly string ArchiveDatabases = $"{Settings}/databases";

        /// <summary>
        /// Each path is ServiceSettings plus one fixed id segment, giving
        /// "settings/serviceSettings/" followed by the id text exactly as written, letter case
        /// included.
        /// </summary>
        public static readonly string AuthenticationSettings = $"{ServiceSettings}/9481015A-BD2D-45E8-B913-AD8DA17BB7DC";
        public static readonly string JobManagerSettings = $"{ServiceSettings}/F6C272E4-75A2-40DB-A083-EF1A845FAD29";
        public static readonly string PerfCountersSettings = $"{ServiceSettings}/DF5FF469-AA36-4AE4-B2C2-82051AD62CE2";
        public static readonly string StorageSettings = $"{ServiceSettings}/094781F7-355B-4B95-8452-716CB95380B0";
        public static readonly string RiskSettings = $"{ServiceSettings}/803b0f88-49cd-46f9-8d44-9eadc0b3bc86";
        public static readonly string TelemetrySettings = $"{ServiceSettings}/5bb02527-2444-40ff-9fa4-9b95dceb02c8";
        public static readonly string LoggingSettings = $"{ServiceSettings}/5BA1BB6E-8147-40B7-BF9D-01B5B70CEF4D";
        public static readonly string ProductUpdateSettings = $"{ServiceSettings}/94879ed3-98d2-4769-8be2-1d24abf97179";

        public static readonly string Scripts = $"{Configuration}/scripts";

        public static readonly string RiskAssessmentAlerts = $"{RiskAssessment}/alerts";

        public static readonly string RiskAssessmentRules = $"{RiskAssessment}/rules";

        public static readonly string ChangeAlerts = $"{ChangeAudit}/alerts";

        public static readonly string ChangeRules = $"{ChangeAudit}/rules";

        public static readonly string CollectionJobs = $"{ChangeAudit}/jobs";
        /// <summary>
        /// Builds an entity path under the forests prefix when forestName has non-whitespace text,
        /// putting forestName and a literal "partitions" segment before partitionId; otherwise the
        /// path starts at the domains prefix with partitionId. Example: ("f", "p", "nav", "o", "t")
        /// gives "msAd/forests/f/partitions/p/nav/o/t", and with a blank forestName it gives
        /// "msAd/domains/p/nav/o/t".
        /// </summary>
        public static string BuildAdEntity(string forestName, string partitionId, string navigator, string objectId, string type)
        {
            // A null or whitespace-only forestName goes to the domain branch. Because the params
            // Build stops at the first null, a null objectId also drops type: (null, "p", "nav",
            // null, "t") gives "msAd/domains/p/nav".
            if (!string.IsNullOrWhiteSpace(forestName))
                return Build(MsAdForests, forestName, "partitions", partitionId, navigator, objectId, type);
            else
                return Build(MsAdDomains, partitionId, navigator, objectId, type);
        }

        /// <summary>
        /// Same prefix choice without a type segment, e.g. ("f", "p", "nav", "o") gives
        /// "msAd/forests/f/partitions/p/nav/o".
        /// </summary>
        public static string BuildAdEntity(string forestName, string partitionId, string navigator, string objectId)
        {
            if (!string.IsNullOrWhiteSpace(forestName))
                return Build(MsAdForests, forestName, "partitions", partitionId, navigator, objectId);
            else
                return Build(MsAdDomains, partitionId, navigator, objectId);
        }

        /// <summary>
        /// Shortest form, ending at navigator; in the forest case a null partitionId leaves
        /// "msAd/forests/f/partitions".
        /// </summary>
        public static string BuildAdEntity(string forestName, string partitionId, string navigator)
        {
            if (!string.IsNullOrWhiteSpace(forestName))
                return Build(MsAdForests, forestName, "partitions", partitionId, navigator);
            else
                return Build(MsAdDomains, partitionId, navigator);
        }
        /// <summary>
        /// Joins segments with "/" up to, but not including, the first null segment, then trims
        /// trailing slashes. An array argument binds to this overload rather than the IEnumerable
        /// one, so every BuildAdEntity call follows this cut-at-null rule.
        /// </summary>
        public static string Build(params string[] segments)
        {
            // A null array gives null, not an empty string.
            if (segments == null) return null;

            // A single segment is returned untouched and is not trimmed, so Build("a/") stays "a/"
            // and a lone null segment comes back as null.
            if (segments.Length == 1) return segments[0];

            // Empty segments are not null, so they stay in the join: ("a", "", "b") gives "a//b".
            // A trailing empty segment is removed by TrimEnd, so ("a", "b", "") gives "a/b". Zero
            // segments join to an empty string.
            return string.Join("/", segments.TakeWhile(n => n != null)).TrimEnd('/');
        }

        /// <summary>
        /// Builds a URI
        /// </summary>
        /// <param name="segments">The URI segments</param>
        /// <returns>The URI or <see langword="null"/></returns>
        public static string Build(IEnumerable<string> segments)
        {
            // Unlike the params overload, this one joins every segment, writing null segments as
            // empty text, and trims nothing.
            if (segments == null) return null;

            return string.Join("/", segments);
        }

        /// <summary>
        /// Builds a URI
        /// </summary>
        /// <param name="segments">The URI segments</param>
        /// <param name="lastSegment">The last segment</param>
        /// <returns>The URI or <paramref name="lastSegment"/> if <paramref name="segments"/> is <see langword="null"/></returns>
        public static string Build(IEnumerable<string> segments, string lastSegment)
        {
            // With no segments, only lastSegment is returned, with no leading slash.
            if (segments == null) return lastSegment;

            // Joins the built prefix and lastSegment, e.g. (["a", "b"], "c") gives "a/b/c".
            return string.Join("/", Build(segments), lastSegment);
        }

        /// <summary>
        /// Removes the last child path segment
        /// </summary>
        /// <param name="path">The path</param>
        /// <returns>The new path</returns>
        /// <remarks>Example: Removing EntityX form "a/b/EntityX" returns "a/b"</remarks>
        public static string RemoveChild(string path)
        {
            // Null or empty input gives an empty string rather than null.
            if (string.IsNullOrEmpty(path)) return string.Empty;

            // Splits on "/" and rejoins all but the last piece: "a/b/EntityX" gives "a/b", a path
            // with no slash gives an empty string, and "a/b/" gives "a/b" because the trailing
            // empty piece is the one dropped.
            return Build(path.Split("/").SkipLast(1));
        }
    }

}
