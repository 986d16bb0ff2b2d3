/*
 * Contract for reporting operation events with string key-value parameters, plus a separate
 * parameterless asynchronous report.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Plugins.Contracts;

public interface ITelemetryReporterService
{
    Task ReportEventAsync(string operation, Dictionary<string, string> prms);

    Task ReportAsync();
}
