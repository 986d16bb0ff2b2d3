/*
 * Defines a plugin contract for reporting named events with optional string properties.
 */
using System.Collections.Generic;

namespace Cyverex.Plugins.Telemetry.Contracts;

public interface ITelemetryPlugin
{
    void ReportEvent(string name, IDictionary<string, string>? properties = null);
}
