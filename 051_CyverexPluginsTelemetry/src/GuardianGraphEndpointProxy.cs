using Cyverex.Plugins.Telemetry.Contracts;
using PipeRpc;

namespace Cyverex.Plugins.Telemetry
{
    /// <summary>
    /// A proxy class for a callback, provides a way to obtain access token and endpoint from Cyverex Server
    /// </summary>
    internal class GuardianGraphEndpointProxy : ITelemetryPluginServices
    {
        private readonly PipeRpcClient _callbackClient;

        internal GuardianGraphEndpointProxy(PipeRpcClient callbackClient)
        {
            _callbackClient = callbackClient;
        }

        /// <summary>
        /// Obtains a graph read access token
        /// </summary>
        /// <returns>An access token</returns>
        public Task<string> GetGraphAuthTokenAsync(string source)
        {
            // The remote call is synchronous and blocks the caller; the task is already completed
            // when returned.
            return Task.FromResult(_callbackClient.Invoke<string>("GetGraphAuthTokenAsync", new object[] {source}));            
        }

        public string GetGraphEndpoint(string source)
        {
            // The endpoint is asked for on each call and is not cached here.
            return _callbackClient.Invoke<string>("GetGraphEndpoint", new object[] { source });
        }
    }
}
