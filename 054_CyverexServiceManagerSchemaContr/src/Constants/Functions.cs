/*
 * Operation names grouped as nested static classes, one per operation, reached by paths such as
 * Functions.TenantInfo.GetById.Parameters.TenantId. Each class holds a short Name, usually a
 * FullName, and sometimes a Parameters class with argument names. ChangeHistoryStats,
 * ObjectProtectionStats and ThreatStats define no FullName. Most FullName prefixes equal
 * GraphNames.DefaultNamespace, while LinkContains and the TenantInfo classes use the microsoft.ad
 * and microsoft.graph prefixes.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Constants;

/// <summary>
/// Name is the short operation name. FullName is Name qualified by its namespace, for example
/// "cyverex.graph" + "." + "downloadAgent". Keep both in step when renaming.
/// </summary>
public static class Functions
{
    /// <summary>
    /// Only the short Name is defined here; its Days and TimeZone strings match those in
    /// ThreatStats.
    /// </summary>
    public static class ChangeHistoryStats
    {
        public const string Name = "historyStats";

        public static class Parameters
        {
            public const string Days = "days";
            public const string TimeZone = "timeZone";
        }
    }

    public static class Connector
    {
        /// <summary>
        /// The lowercase c in Mailconnector appears in the class name, Name and FullName alike, so
        /// renaming one means changing all three.
        /// </summary>
        public static class GetDefaultMailconnector
        {
            public const string Name = "getDefaultMailconnector";
            public const string FullName = "cyverex.graph.getDefaultMailconnector";
        }
    }

    public static class DownloadAgentPackage
    {
        public const string Name = "downloadAgent";
        public const string FullName = "cyverex.graph.downloadAgent";
    }

    public static class Export
    {
        public const string Name = "quickExport";
        public const string FullName = "cyverex.graph.quickExport";
    }

    public static class GetAnnotations
    {
        /// <summary>
        /// The string is effectiveAnnotations, not the class name, so search by value when tracing
        /// where it is used.
        /// </summary>
        public const string Name = "effectiveAnnotations";
        public const string FullName = "cyverex.graph.effectiveAnnotations";

        public static class Parameters
        {
            public const string Terms = "terms";
        }
    }

    public static class GetDate
    {
        public const string Name = "getDate";
        public const string FullName = "cyverex.graph.getDate";

        public static class Parameters
        {
            /// <summary>
            /// Property and TimeZone repeat the strings used by LinkContains and the stats
            /// functions.
            /// </summary>
            public const string Property = "property";
            public const string TimeZone = "timeZone";
        }
    }

    public static class GetEffectiveNavigationProperties
    {
        public const string Name = "effectiveNavigationProperties";
        public const string FullName = "cyverex.graph.effectiveNavigationProperties";
    }

    public static class GetOperationAnnotations
    {
        /// <summary>
        /// Maps to effectiveActionAnnotations; its Terms parameter is the same string as
        /// GetAnnotations.Parameters.Terms.
        /// </summary>
        public const string Name = "effectiveActionAnnotations";
        public const string FullName = "cyverex.graph.effectiveActionAnnotations";

        public static class Parameters
        {
            public const string Terms = "terms";
        }
    }

    public static class GetSelfAgent
    {
        /// <summary>
        /// The string is getMyAgent, unrelated in form to the class name GetSelfAgent.
        /// </summary>
        public const string Name = "getMyAgent";
        public const string FullName = "cyverex.graph.getMyAgent";
    }

    public static class GetUnresponsiveAgents
    {
        public const string Name = "getUnresponsiveAgents";
        public const string FullName = "cyverex.graph.getUnresponsiveAgents";

        public static class Parameters
        {
            public const string Timeout = "timeout";
        }
    }

    public static class LicenseCounters
    {
        /// <summary>
        /// The string is getCounters, not the class name.
        /// </summary>
        public const string Name = "getCounters";
        public const string FullName = "cyverex.graph.getCounters";
    }

    public static class LinkContains
    {
        public const string Name = "linkContains";
        /// <summary>
        /// The prefix equals GraphNames.MsAdNamespace, not the default cyverex.graph namespace.
        /// </summary>
        public const string FullName = "microsoft.ad.linkContains";

        public static class Parameters
        {
            public const string Property = "property";
            public const string Value = "value";
        }
    }

    public static class ObjectProtectionStats
    {
        /// <summary>
        /// No FullName here either; its single parameter is systemId.
        /// </summary>
        public const string Name = "protectionStats";

        public static class Parameters
        {
            public const string SystemId = "systemId";
        }
    }

    public static class ProductUpdate
    {
        /// <summary>
        /// ProductUpdate.DownloadLogs and Report.Download sit one level deeper, so their paths
        /// carry an extra class segment.
        /// </summary>
        public static class DownloadLogs
        {
            public const string Name = "downloadLogs";
            public const string FullName = "cyverex.graph.downloadLogs";
        }
    }

    public static class Report
    {
        public static class Download
        {
            public const string Name = "download";
            public const string FullName = "cyverex.graph.download";
        }
    }

    public static class ResolveDns
    {
        public const string Name = "resolveDns";
        public const string FullName = "cyverex.graph.resolveDns";

        public static class Parameters
        {
            public const string Names = "names";
            public const string AddressType = "addressType";
        }
    }

    public static class TenantInfo
    {
        public static class GetById
        {
            public const string Name = "findTenantInformationByTenantId";
            /// <summary>
            /// The prefix equals GraphNames.MsGraphNamespace; the same holds for GetByName below.
            /// </summary>
            public const string FullName = "microsoft.graph.findTenantInformationByTenantId";

            public static class Parameters
            {
                public const string TenantId = "tenantId";
            }
        }

        public static class GetByName
        {
            public const string Name = "findTenantInformationByDomainName";
            public const string FullName = "microsoft.graph.findTenantInformationByDomainName";

            public static class Parameters
            {
                public const string DomainName = "domainName";
            }
        }
    }

    public static class ThreatStats
    {
        public const string Name = "threatStats";

        public static class Parameters
        {
            public const string Days = "days";
            public const string TimeZone = "timeZone";
            /// <summary>
            /// CounterName is the one parameter ThreatStats adds beyond the Days and TimeZone pair
            /// it shares with ChangeHistoryStats.
            /// </summary>
            public const string CounterName = "counterName";
        }
    }
}
