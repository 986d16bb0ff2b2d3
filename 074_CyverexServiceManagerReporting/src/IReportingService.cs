/*
 * Declares creating a report job for an entity set, optionally from a saved query and an account,
 * and deleting one, with flags saying whether its reports and query go too.
 */
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Queries;

namespace Cyverex.ServiceManager.Reporting;

public interface IReportingService
{
	Task<job> CreateReportJobAsync(IRequestPath entitySet, savedQuery? savedQuery, string? accountId);
	Task DeleteReportJobAsync(IRequestPath jobPath, bool deleteReports, bool deleteQuery);
}
