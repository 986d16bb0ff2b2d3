using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Extensibility;
using System.Collections.Generic;

namespace Cyverex.Plugins.Telemetry
{
    /// <summary>
    /// Request context of a specific telemetry batch handler
    /// </summary>
    internal class RequestContext : IDisposable, ITelemetryContext
    {
        /// <summary>
        /// Gets the telemetry client
        /// </summary>
        public TelemetryClient Client { get { return _client; } }

        /// <summary>
        /// Holds the request operation that groups every item tracked through this context.
        /// </summary>
        IOperationHolder<Microsoft.ApplicationInsights.DataContracts.RequestTelemetry> _operation;
        TelemetryClient _client;

        internal RequestContext(TelemetryClient client, string name)
        {
            _client = client;
            // Starting the operation here means each context must be disposed, or the request is
            // never stopped and sent.
            _operation = _client.StartOperation<Microsoft.ApplicationInsights.DataContracts.RequestTelemetry>(name);
        }

        /// <summary>
        /// Tracks an event
        /// </summary>
        /// <param name="name">Event name</param>
        /// <param name="properties">Event properties</param>
        public void TrackEvent(string name, IDictionary<string, string> properties)
        {
            var evt = new Microsoft.ApplicationInsights.DataContracts.EventTelemetry(name);
            // Stamps the item with the batch operation before tracking so it correlates with the
            // request.
            InitContext(evt, properties);
            _client.TrackEvent(evt);
        }

        /// <summary>
        /// Tracks an error
        /// </summary>
        /// <param name="message">Error message</param>
        /// <param name="properties">Error properties</param>
        public void TrackError(string message, IDictionary<string, string> properties)
        {
            var exception = new Microsoft.ApplicationInsights.DataContracts.ExceptionTelemetry
            {
                Message = message
            };
            InitContext(exception, properties);
            _client.TrackException(exception);
        }

        /// <summary>
        /// Tracks metric
        /// </summary>
        /// <param name="name">Counter name</param>
        /// <param name="value">Counter value</param>
        /// <param name="properties">Counter properties</param>
        public void TrackMetric(string name, double value, IDictionary<string, string> properties = null)
        {
            var metric = new Microsoft.ApplicationInsights.DataContracts.MetricTelemetry(name, value);
            InitContext(metric, properties);
            _client.TrackMetric(metric);
        }

        private void InitContext(Microsoft.ApplicationInsights.Channel.ITelemetry item, IDictionary<string, string> properties = null)
        {
            // Copies operation id and name so every event, error and metric shows under the same
            // request as its batch.
            item.Context.Operation.Id = _operation.Telemetry.Context.Operation.Id;
            item.Context.Operation.Name = _operation.Telemetry.Context.Operation.Name;
            if (properties != null)
            {
                // Telemetry types without a property bag silently drop the supplied properties.
                var sp = item as Microsoft.ApplicationInsights.DataContracts.ISupportProperties;
                if (sp != null)
                {
                    foreach (var p in properties)
                    {
                        // Add throws on a duplicate key; each supplied dictionary must hold unique
                        // keys.
                        sp.Properties.Add(p.Key, p.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Stops the tracking operation represented by the current context
        /// </summary>
        public void Dispose()
        {
            // Stopping the operation emits the request telemetry with its duration.
            _client.StopOperation(_operation);
        }
    }
}
