/*
 * Loads a JSON host configuration from a file, then builds and starts a telemetry host on a
 * background task, retrying the fetch of external channel settings with backoff. A generation
 * counter guarded by _lock ties each start to the host it produces: Stop and any later Start bump
 * the counter, so a host that finishes under an old generation is stopped and disposed instead of
 * published. ReportEvent passes each event to a background task that waits for the current start
 * task and forwards the event to whatever host is then published.
 */
using Cyverex.Plugins.Common;
using Cyverex.Plugins.Telemetry.Contracts;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.WindowsServer.TelemetryChannel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Polly;
using Polly.Retry;
using System.IO;
using System.Reflection;

namespace Cyverex.Plugins.Telemetry
{
    /// <summary>
    ///  Telemetry plugin that sends telemetry to ApplicationInsights service
    /// </summary>
    public class TelemetryPlugin : IPlugin, ITelemetryPlugin
    {
        private readonly ITelemetryPluginServices _proxy;
        private readonly string _configPath;
        private TelemetryHost _host;

        /// <summary>
        /// Retries any exception up to 10 times, waiting 2^attempt seconds (2, 4, … 1024), about 34
        /// minutes in total before the last failure faults the start task.
        /// </summary>
        private static readonly AsyncRetryPolicy<IDictionary<string, JToken>> _retryPolicy =
            Policy<IDictionary<string, JToken>>.Handle<Exception>().
            WaitAndRetryAsync(10, retryAttempt => TimeSpan.FromSeconds(Math.Pow(2, retryAttempt)));

        private Task _startTask;
        private readonly object _lock = new object();
        /// <summary>
        /// Incremented by every Start and Stop; a start task publishes its host only if the value
        /// it captured is still current.
        /// </summary>
        private int _generation;

        internal TelemetryPlugin(string configPath, ITelemetryPluginServices proxy)
        {
            _configPath = configPath;
            _proxy = proxy;
        }

        private String ReadConfig()
        {
            using (var reader = new StreamReader(_configPath))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Starts plugin
        /// </summary>
        public void Start()
        {
            var configLines = ReadConfig();
            var config = JsonConvert.DeserializeObject<TelemetryHostConfiguration>(configLines);
            int generation;
            lock (_lock)
            {
                generation = ++_generation;
            }
            _startTask = Task.Run(async () =>
            {
                var host = await Create(config);
                lock (_lock)
                {
                    if (generation == _generation)
                    {
                        // Checking and publishing under one lock means Stop either sees this host
                        // and stops it, or has already bumped the generation so the host is
                        // discarded below.
                        return _host = host;
                    }
                }
                host.Stop();
                host.Dispose();
                return null;
            });
        }

        /// <summary>
        /// Stops plugin
        /// </summary>
        public void Stop()
        {
            // A start still in progress is not cancelled; its host is stopped and disposed when it
            // completes.
            TelemetryHost host;
            lock (_lock)
            {
                _generation++;
                // With no start task, later ReportEvent calls drop their events.
                _startTask = null;
                host = _host;
                _host = null;
            }
            // Stopping outside the lock keeps a slow shutdown from blocking Start or a finishing
            // start task.
            if (host != null)
            {
                host.Stop();
                host.Dispose();
            }
        }

        private async Task<TelemetryHost> Create(TelemetryHostConfiguration config)
        {
            var host = new TelemetryHost();
            host.RegisterHandler("graph", new GraphHandler.Factory(_proxy));
            host.RegisterHandler("performanceCounters", new PerformanceCountersHandler.Factory());
            var initProperties = await _retryPolicy.ExecuteAsync(async () =>
            {
                return await host.RetrieveExternalPropertiesAsync(config.Settings);
            });
            host.Init(CreateTelemetryChannel(initProperties), config);
            host.Start();
            return host;
        }

        private ServerTelemetryChannel CreateTelemetryChannel(IDictionary<string, JToken> initProperties)
        {

            var channel = new ServerTelemetryChannel();
            // Looks up keys such as "ServerTelemetryChannel.StorageFolder"; absent keys leave the
            // channel's own defaults.
            SetProperty(channel, "StorageFolder", initProperties);
            SetProperty(channel, "MaxBacklogSize", initProperties);

            // For example "%TEMP%\telemetry" expands to the temp path, and the folder is created
            // if missing.
            if (!string.IsNullOrEmpty(channel.StorageFolder))
            {
                channel.StorageFolder = Environment.ExpandEnvironmentVariables(channel.StorageFolder);
                System.IO.Directory.CreateDirectory(channel.StorageFolder);
            }

            return channel;
        }

        private void SetProperty(object obj, string propName, IDictionary<string, JToken> initProperties)
        {
            var type = obj.GetType();
            var propInfo = type.GetProperty(propName);
            JToken propValue;
            // A missing property or key leaves the object unchanged without error.
            if (propInfo != null &&
                initProperties.TryGetValue(type.Name + "." + propInfo.Name, out propValue))
            {
                propInfo.SetValue(obj, propValue.ToObject(propInfo.PropertyType));
            }
        }

        // called by peer, cannot be async, creates a fire-and-forget task
        /// <summary>
        /// Sends event synchronously
        /// </summary>
        /// <param name="name">Event name</param>
        /// <param name="properties">Event properties</param>
        public void ReportEvent(string name, IDictionary<string, string> properties = null)
        {
            Task.Run(async () =>
            {
                // Events reported while a start is in progress are held until that start
                // completes.
                var startTask = _startTask;
                if (startTask == null)
                {
                    return;
                }
                // WhenAny completes once the start task finishes, whether it succeeded, faulted or
                // returned null, and does not rethrow its exception.
                await Task.WhenAny(startTask);
                // Reads the published host rather than the task result, so a host that was
                // superseded or stopped in the meantime is not used; null drops the event.
                var host = _host;
                if (host != null)
                {
                    await host.ReportEventAsync(name, properties);
                }
            });
        }
    }
}
