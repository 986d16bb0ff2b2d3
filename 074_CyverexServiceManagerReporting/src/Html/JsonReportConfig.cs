/*
 * Report configuration for JSON output, built from query parameters.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.Reporting;
using Cyverex.ServiceManager.Jobs.Contracts;

namespace Cyverex.ServiceManager.Reporting.Html;

public class JsonReportConfig : ReportConfig
{
    public JsonReportConfig(QueryParameters query) : base(query, reportFileFormat.json)
    {
    }
}
