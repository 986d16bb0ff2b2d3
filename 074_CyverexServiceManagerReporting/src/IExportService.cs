/*
 * Declares two export routes: one returns the content directly as a MediaStream, and the other
 * creates a job for a chosen file format.
 */
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Queries;
using Cyverex.ServiceManager.Schema.Contracts.Models.Reporting;

namespace Cyverex.ServiceManager.Reporting;

public interface IExportService
{
	Task<MediaStream> ExportAsync(IRequestPath path, string timeZone);

	/// <summary>
	/// Takes the query parts (filter, selected properties and ordering) plus the initiator's id,
	/// and returns the created job rather than the file.
	/// </summary>
	Task<job> CreateExportJobAsync(
		reportFileFormat format,
		IRequestPath entitySet,
		string filter,
		IEnumerable<string> properties,
		string orderBy,
		orderByDirection orderDirection,
		string initiatorId);
}
