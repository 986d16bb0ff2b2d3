/*
 * Runs configured telemetry batches on timers and sends them to Application Insights. Handler
 * factories are registered by name first. Init then turns each batch into a ScheduledActivity
 * holding handlers built from those factories, and creates the TelemetryClient on the given
 * channel, so RegisterHandler must come before Init, and Init before Start or any tracking call.
 * On each tick, PostAsync fills the common global properties once from CommonData, runs every
 * handler inside one RequestContext operation between start and finish events, and then flushes.
 * The semaphore and _commonDataConfig are shared by batch ticks and ReportEventAsync.
 */
using Cyverex.Plugins.Common;
using log4net;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.Extensibility;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Cyverex.Plugins.Telemetry
{
    /// <summary>
    /// Telemetry host manages telemetry senders
    /// </summary>
    internal class TelemetryHost : ITelemetryHost, IDisposable
    {
        private Microsoft.ApplicationInsights.TelemetryClient _client;
        private ScheduledActivity[] _scheduledBatches;
        /// <summary>
        /// Non-null until the common properties have been fetched successfully; cleared afterwards
        /// so later calls skip the fetch.
        /// </summary>
        private JObject _commonDataConfig;
        private readonly SemaphoreLock _semaphore = new SemaphoreLock();

        private readonly Dictionary<string, TelemetryHandlerFactory> _handlers = new Dictionary<string, TelemetryHandlerFactory>();

        private readonly ILog _logger = LogManager.GetLogger(typeof(TelemetryHost));

        const string StartBatchOperationName = "snapshotStart";
        const string FinishBatchOperationName = "snapshotFinish";

        /// <summary>
        /// Registers telemetry handler
        /// </summary>
        /// <param name="name">Handler type name</param>
        /// <param name="factory">Telemetry handler factory</param>
        public void RegisterHandler(string name, TelemetryHandlerFactory factory)
        {
            // A name registered twice makes Dictionary.Add throw ArgumentException.
            _handlers.Add(name, factory);
        }


        /// <summary>
        /// Initializes new instance of telemetry host
        /// </summary>
        /// <param name="channel">ApplicationInsights channel</param>
        /// <param name="configuration">Host configuration</param>
        public void Init(ITelemetryChannel channel, TelemetryHostConfiguration configuration)
        {
            // ToArray runs ScheduleBatch at once, so all handlers are created here, before _client
            // exists; the client is only used when an activity fires.
            _scheduledBatches = configuration.Telemetry.Select(ScheduleBatch).ToArray();
            var telemetryConfig = new Microsoft.ApplicationInsights.Extensibility.TelemetryConfiguration
            {
                ConnectionString = configuration.ConnectionString,
                TelemetryChannel = channel
            };
            (channel as ITelemetryModule)?.Initialize(telemetryConfig);
            _client = new Microsoft.ApplicationInsights.TelemetryClient(telemetryConfig);
            _commonDataConfig = configuration.CommonData;
        }

        /// <summary>
        /// Add common properties to each telemetry item. This will be applied to each request/event/error/metric
        /// handled by any handler.
        /// </summary>
        /// <param name="properties">Common properties</param>
        public void AddCommonProperties(IDictionary<string, string> properties)
        {
            foreach (var pair in properties)
            {
                // The indexer overwrites, so a key that is set again keeps the latest value.
                _client.Context.GlobalProperties[pair.Key] = pair.Value;
            }
        }

        /// <summary>
        /// Disposes the host
        /// </summary>
        public void Dispose()
        {
            foreach (var s in _scheduledBatches)
            {
                s.Dispose();
            }
            _semaphore.Dispose();
        }

        private ScheduledActivity ScheduleBatch(TelemetryBatch batch)
        {
            // Each extension property of the batch whose key is a registered handler name must be
            // an array of objects, giving one handler per element. Other keys are ignored, and
            // factories that return null are dropped. For {"graph":[{..},{..}],"other":[..]} with
            // only graph registered, two graph handlers result.
            var handlers = batch.Items.SelectMany(prop =>
            {
                TelemetryHandlerFactory factory;
                if (_handlers.TryGetValue(prop.Key, out factory))
                {
                    return ((JArray)prop.Value).Select((token) =>
                        factory.Create((JObject)token));
                }
                return new ITelemetryHandler[0];
            }).Where((h) => h != null).ToArray();

            return new ScheduledActivity(async () =>
            {
                await PostAsync(handlers, batch.Name);
            })
            {
                InvokeOnStart = true,
                Interval = batch.Period * 1000
            };
        }

        /// <summary>
        /// Starts sending data
        /// </summary>
        public void Start()
        {
            foreach (var s in _scheduledBatches)
            {
                s.Start();
            }
        }

        /// <summary>
        /// Stops sending data
        /// </summary>
        public void Stop()
        {
            foreach (var s in _scheduledBatches)
            {
                s.Stop();
            }
        }


        private async Task PostAsync(IEnumerable<ITelemetryHandler> handlers, string name)
        {
            // Done before the operation starts, so the batch's items carry the common properties.
            await EnsureCommonPropertiesPopulatedAsync();

            using (var context = new RequestContext(_client, name))
            {
                context.TrackEvent(StartBatchOperationName, null);

                foreach (var handler in handlers)
                {
                    // Each handler fails on its own: the error is logged, and the remaining
                    // handlers and the finish event still run.
                    try
                    {
                        await handler.PostAsync(context);
                    }
                    catch (Exception e)
                    {
                        _logger.Warn($"Telemetry: Failed to send telemetry", e);
                    }
                }

                context.TrackEvent(FinishBatchOperationName, null);
            }
            // Flushes after disposing the context has stopped the operation, so the request
            // telemetry is included.
            _client.Flush();
        }

        // Sends a registered event with telemetry host
        public async Task ReportEventAsync(string name, IDictionary<string, string> properties = null)
        {
            await EnsureCommonPropertiesPopulatedAsync();

            var evt = new Microsoft.ApplicationInsights.DataContracts.EventTelemetry(name);
            if (properties != null)
            {
                foreach (var pair in properties)
                {
                    evt.Properties.Add(pair.Key, pair.Value);
                }
            }
            _client.TrackEvent(evt);
        }

        private async Task EnsureCommonPropertiesPopulatedAsync()
        {
            if (_commonDataConfig == null)
            {
                return;
            }

            // If the fetch throws, _commonDataConfig stays set and the next call tries again.
            using (await _semaphore.LockAsync())
            {
                var props = await RetrieveExternalPropertiesAsync(_commonDataConfig);
                // Values become strings through JToken.ToString; an object or array value becomes
                // its JSON text.
                AddCommonProperties(props.ToDictionary(x => x.Key, x => x.Value.ToString()));
                _commonDataConfig = null; 
            }
        }

        /// <summary>
        /// Obtains properties from external services, like Cyverex management data
        /// </summary>
        /// <param name="accessors">External service accessors configuration</param>
        /// <returns>Properties retrieved from external services</returns>
        public async Task<IDictionary<string, JToken>> RetrieveExternalPropertiesAsync(JObject accessors)
        {
            var properties = new Dictionary<string, JToken>();

            if (accessors != null)
            {
                // Each property name picks a registered factory, and its value is an array of
                // configurations. Only handlers that implement ITelemetryDataAccessor contribute,
                // and unregistered names yield nothing. A null argument gives an empty result.
                foreach (var config in accessors.Properties())
                {
                    TelemetryHandlerFactory factory;
                    if (_handlers.TryGetValue(config.Name, out factory))
                    {
                        var configs = config.Value as JArray;
                        foreach (var p in configs)
                        {
                            if((factory.Create(p as JObject) is ITelemetryDataAccessor accessor))
                            {
                                var retrievedProps = await accessor.GetAsync();
                                foreach (var kvp in (retrievedProps.ToObject<Dictionary<string, JToken>>()))
                                {
                                    // Later accessors overwrite keys already returned by earlier
                                    // ones.
                                    properties[kvp.Key] = kvp.Value;
                                }
                            }
                        }
                    }
                }
            }

            return properties;
        }

    }
}
