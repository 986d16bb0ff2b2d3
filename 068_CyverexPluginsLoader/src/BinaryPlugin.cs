/*
 * Runs a plugin as a separate process and talks to it over a two-way pipe through a PipeRpc
 * client. Start creates the pipe, the client and the proxy, then launches the plugin binary with
 * the root path and pipe name on its command line. It then drops the local copy of the child's
 * pipe end and asks the plugin to start over RPC. Stop asks the plugin to stop and then disposes
 * the client, pipe and runner. A failure anywhere in Start also cleans up before the exception is
 * rethrown.
 */
using Cyverex.Plugins.Common;
using PipeRpc;
using System;
using System.Collections.Generic;
using System.IO;

namespace Cyverex.Plugins.Loader
{
    internal class BinaryPlugin : PayloadPlugin
    {
        protected const PipeRpcServerMode _appMode = PipeRpcServerMode.ConnectAndDisconnect;
        private AppRunner _appRunner;
        private PluginProxy _pluginProxy;
        private readonly PluginDescription _pluginDescr;
        private TwoWayPipe _pluginPipe;
        private PipeRpcClient _pluginClient;

        internal BinaryPlugin(PluginDescription descr)
        {
            _pluginDescr = descr;
        }

        /// <summary>
        /// Called from Start after the pipe exists, because the pipe's string form goes onto the
        /// command line; derived classes add their own options to the returned command line.
        /// </summary>
        protected virtual PluginCommandLine PrepareCommandLineArgs()
        {
           return new PluginCommandLine(new Dictionary<string, string>
            {
                {"rootpath", _pluginDescr.ExpandedTargetPath},
                {"pipe", _pluginPipe.ToString()},
            });
        }

        /// <summary>
        /// Runs right after the process is launched and before the proxy's Start call; overrides
        /// should call the base so the plugin pipe's child-side copy is still released.
        /// </summary>
        protected virtual void OnRemoteAppStarted() 
        {
             //release local copy of the child side pipe handle
            _pluginPipe.DisposeLocalCopy();
        }

        internal override void Start()
        {
            try
            {
                _pluginPipe = TwoWayPipe.Create();
                _pluginClient = new PipeRpcClient(_pluginPipe);
                _pluginProxy = new PluginProxy(_pluginClient);

                // The executable path is the binary name combined with the expanded target path,
                // which is also passed on as the process's directory.
                var startInfo = new ClientStartInfo(Path.Combine(_pluginDescr.ExpandedTargetPath, _pluginDescr.Binary),
                    _pluginDescr.ExpandedTargetPath, null, PrepareCommandLineArgs().ToArgs());

                _appRunner = new AppRunner(_appMode);
                _appRunner.Start(startInfo);

                OnRemoteAppStarted();

                _pluginProxy.Start();
            }
            catch(Exception exn)
            {
                Log?.Error("Plugins: Failed to start binary plugin ", exn);
                // Tears down whatever was built before the failure, so a failed Start leaves no
                // pipe, client or runner behind; the caller still gets the exception.
                Cleanup();
                throw;
            }
        }

        internal override void Stop()
        {
            _pluginProxy.Stop();
            Cleanup();
        }

        internal void Invoke(string method, params object[] args)
        {
            _pluginProxy.Invoke(method, args);
        }

        /// <summary>
        /// The proxy is only dropped, since it holds nothing but the client disposed next; every
        /// field is null-checked and then nulled, so a second call does nothing.
        /// </summary>
        private void Cleanup() 
        {
            _pluginProxy = null;
            
            _pluginClient?.Dispose();
            _pluginClient = null;
            
            _pluginPipe?.Dispose();
            _pluginPipe = null;

            _appRunner?.Dispose();
            _appRunner = null;
        }
    }
}
