/*
 * Contracts for the telemetry plugin: a host registers handler factories by name, is initialized
 * with a channel and configuration, and is started and stopped. Handlers post through an
 * ITelemetryContext that reports events, metrics and errors, and handlers that can also return raw
 * data without reporting it implement ITelemetryDataAccessor.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Channel;
using Newtonsoft.Json.Linq;

#pragma warning disable CS0067
namespace Cyverex.Plugins.Telemetry;
internal interface ITelemetryContext : IDisposable
{
    TelemetryClient Client { get; }
    void TrackEvent(string name, IDictionary<string, string> properties);
    void TrackMetric(string name, double value, IDictionary<string, string> properties = null);
    void TrackError(string message, IDictionary<string, string> properties = null);
}

internal interface ITelemetryHost
{
    void RegisterHandler(string name, TelemetryHandlerFactory factory);
    void Init(ITelemetryChannel channel, TelemetryHostConfiguration config);
    void AddCommonProperties(IDictionary<string, string> properties);
    Task<IDictionary<string, JToken>> RetrieveExternalPropertiesAsync(JObject accessors);
    void Start();
    void Stop();
}

internal interface ITelemetryDataAccessor
{
    /// <summary>
    /// GraphHandler returns null here when retrieval fails, since no context is available to track
    /// the error.
    /// </summary>
    Task<JToken> GetAsync();
}

internal interface ITelemetryHandler
{
    Task PostAsync(ITelemetryContext context);
}
