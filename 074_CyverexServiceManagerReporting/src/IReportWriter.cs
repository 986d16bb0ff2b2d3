/*
 * Declares a disposable report writer that takes a stream and config, receives rows singly or in
 * batches, and is then completed.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Reporting;

public interface IReportWriter : IDisposable
{
	Task InitializeAsync(Stream stream, ReportConfig config);
	Task AddRowAsync(GraphObject item);
	Task AddRowsAsync(IEnumerable<GraphObject> item);
	Task CompleteAsync();
}
