/*
 * Declares writer creation per format, where CSV and HTML take their own config types and JSON
 * takes the base ReportConfig.
 */
using Cyverex.ServiceManager.Reporting.Csv;
using Cyverex.ServiceManager.Reporting.Html;

namespace Cyverex.ServiceManager.Reporting;

public interface IReportWriterFactory
{
	Task<IReportWriter> CreateCsvAsync(Stream stream, CsvReportConfig config);
	Task<IReportWriter> CreateHtmlAsync(Stream stream, HtmlReportConfig config);
	Task<IReportWriter> CreateJsonAsync(Stream stream, ReportConfig config);
}
