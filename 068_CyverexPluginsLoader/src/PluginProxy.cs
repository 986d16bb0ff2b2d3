/*
 * Forwards IPlugin calls to the plugin process through a PipeRpc client. Each call is sent as a
 * method name plus any arguments, and Start and Stop use the interface methods' own names.
 */
using Cyverex.Plugins.Common;
using PipeRpc;

namespace Cyverex.Plugins.Loader
{
    internal class PluginProxy : IPlugin
    {
        private readonly PipeRpcClient _client;

        internal PluginProxy(PipeRpcClient client)
        {
            _client = client;
        }

        public void Start()
        {
            _client.Invoke(nameof(IPlugin.Start));
        }

        public void Stop()
        {
            _client.Invoke(nameof(IPlugin.Stop));
        }

        public void Invoke(string method, params object[] args)
        {
            _client.Invoke(method, args);
        }
    }
}
