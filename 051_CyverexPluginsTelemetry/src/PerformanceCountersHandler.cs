/*
 * Reports one Windows performance counter as a metric. Factory reads Path as
 * "category/counter/instance" and returns no handler when fewer than three parts are given, and
 * each PostAsync tracks the counter's NextValue under Name.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

#pragma warning disable CS0067
namespace Cyverex.Plugins.Telemetry;
internal class PerformanceCountersHandler : ITelemetryHandler
{
    private PerformanceCounter _counter;

    public string Name { get; set; }
    public string Path { get; set; }

    public Task PostAsync(ITelemetryContext context)
    {
        // For calculated counters the first NextValue returns 0, since it needs two samples.
        context.TrackMetric(Name, _counter.NextValue());
        return Task.CompletedTask;
    }

    internal class Factory : GenericHandlerFactory<PerformanceCountersHandler>
    {
        internal override ITelemetryHandler Create(JObject o)
        {
            var it = base.Create(o) as PerformanceCountersHandler;
            var ctrPath = it.Path.Split('/');
            if (ctrPath.Length < 3) return null;
            it._counter = new PerformanceCounter(ctrPath[0], ctrPath[1], ctrPath[2]);
            return it;
        }
    }
}
