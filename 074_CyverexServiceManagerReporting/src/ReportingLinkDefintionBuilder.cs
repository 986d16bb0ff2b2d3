/*
 * Declares two storage links starting from Jobs. One is a prerequisite collection of Reports,
 * reached as "reports", with back link "job". The other is a link with no flags to Queries,
 * reached as "savedQuery", with back link "reportingJobs".
 */
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Models;

namespace Cyverex.ServiceManager.Reporting;

/// <summary>
///     Represents a concrete <see cref="ILinkDefintionBuilder" /> implemention for reporting.
/// </summary>
public sealed class ReportingLinkDefintionBuilder : ILinkDefintionBuilder
{
    /// <summary>
    /// The unique ids are fixed literals, so each link definition has the same identity every time
    /// GetDefinitions runs.
    /// </summary>
    private readonly Guid jobQueryId = new Guid("C920A409-1EF1-4A28-ABCB-C52AABBD66AF");
    private readonly Guid jobReportsId = new Guid("4ED90FA3-5707-4C55-B1CB-5A2AD8634F97");

    /// <inheritdoc />
    public IEnumerable<LinkDefinition> GetDefinitions()
    {
        yield return new LinkDefinition
        {
            Flags = LinkFlags.Collection | LinkFlags.Prerequisite,
            LeftType = "Jobs",
            Relation = "reports",
            RightType = "Reports",
            UniqueId = jobReportsId,
            BackLink = "job"
        };
        yield return new LinkDefinition
        {
            Flags = LinkFlags.None,
            LeftType = "Jobs",
            Relation = "savedQuery",
            RightType = "Queries",
            UniqueId = jobQueryId,
            BackLink = "reportingJobs"
        };
    }
}
