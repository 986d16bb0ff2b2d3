/*
 * Process entry point: reads the rootpath, pipe and callbackpipe arguments, connects both named
 * pipes, and serves RPC calls from the main pipe against a TelemetryPlugin until the server's Run
 * returns. The callback pipe is wrapped in an RPC client, which the plugin reaches through
 * GuardianGraphEndpointProxy to ask the caller for graph tokens and endpoints. Any exception is
 * logged, and Main then returns normally instead of letting it escape.
 */
using Cyverex.Plugins.Logging;
using Cyverex.Plugins.Telemetry.Contracts;
using log4net;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.WindowsServer.TelemetryChannel;
using PipeRpc;
using System.IO;
using System.Net.Http;
using Cyverex.Plugins.Common;

namespace Cyverex.Plugins.Telemetry
{
    /// <summary>
    /// Start-up entry point of the plugin
    /// </summary>
    public class Startup
    {
        /// <summary>
        /// Starts plugin
        /// </summary>
        /// <param name="args">Command line arguments</param>
        public static void Main(string[] args)
        {
            // Declared outside the try so the catch can still log; it stays null only if
            // CreateDefault itself throws.
            ILog logger = null;

            try
            {
                logger = LoggerFactory.CreateDefault();
                var cmd = new PluginCommandLine(args);
                var rootpath = cmd.Get("rootpath", "");
                var pipename = cmd.Get("pipe", "");
                var callbackpipename = cmd.Get("callbackpipe", "");
                logger.Info($"Starting plugin. Path: {rootpath} Pipe: {pipename} Callback pipe: {callbackpipename}");

                // Both pipes are required; rootpath is not checked.
                if (string.IsNullOrEmpty(pipename) || string.IsNullOrEmpty(callbackpipename))
                {
                    logger.Warn("Plugin cannot be started: no pipes");
                }
                else
                {
                    using (var pipe = TwoWayPipe.Connect(pipename))
                    {
                        using (var callbackPipe = TwoWayPipe.Connect(callbackpipename))
                        {
                            using (var callBackClient = new PipeRpcClient(callbackPipe))
                            {
                                // An empty rootpath leaves the path as plain configuration.json,
                                // resolved against the working directory.
                                var plugin = new TelemetryPlugin(Path.Combine(rootpath, "configuration.json"),
                                    new GuardianGraphEndpointProxy(callBackClient));
                                using (var server = new PipeRpcServer(pipe, plugin))
                                {
                                    server.Run(System.Threading.CancellationToken.None);
                                }
                            }
                        }
                    }
                }

                logger.Info("Stopping plugin");
            }
            catch (Exception e)
            {
                logger?.Error("Faield to start plugin.", e);
            }
        }
    }
}
