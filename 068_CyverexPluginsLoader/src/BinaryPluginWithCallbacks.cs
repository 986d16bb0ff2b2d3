/*
 * Launches a binary plugin together with a reverse RPC channel, so that the child process can call
 * back into the host's callback object. Start creates a two-way pipe and an RPC server for that
 * object, and runs the server on a background thread. Only after that does it call the base Start.
 * The pipe's string form is passed to the child on the command line. Once the child is running,
 * the host drops its copy of the child-side handle. Stop, or a failed Start, cancels the server,
 * disposes the server and pipe, and waits for the thread to end.
 */
using Cyverex.Plugins.Common;
using PipeRpc;
using System;
using System.Threading;

namespace Cyverex.Plugins.Loader
{
    internal class BinaryPluginWithCallbacks : BinaryPlugin
    {
        private readonly object _callbackService;
        private TwoWayPipe _callbackPipe;
        private PipeRpcServer _callbackServer;
        private Thread _thread;
        private CancellationTokenSource _cancel;

        internal BinaryPluginWithCallbacks(PluginDescription descr, object callbackService) : base(descr)
        {
            _callbackService = callbackService;
        }

        protected override PluginCommandLine PrepareCommandLineArgs()
        {
            var result = base.PrepareCommandLineArgs();
            // This needs Start to have already created _callbackPipe; if the pipe were still null,
            // building the arguments would throw.
            result.AddOption("callbackpipe", _callbackPipe.ToString());
            return result;
        }

        protected override void OnRemoteAppStarted()
        {
            base.OnRemoteAppStarted();

            //release local copy of the child side pipe handle
            _callbackPipe.DisposeLocalCopy();
        }

        internal override void Start()
        {
            try
            {
                _callbackPipe = TwoWayPipe.Create();
                _callbackServer = new PipeRpcServer(_callbackPipe, _callbackService);
                _cancel = new CancellationTokenSource();
                var cancelToken = _cancel.Token;

                // The token is copied into a local before the thread starts, so the thread still
                // watches the right source after Cleanup sets _cancel to null.
                _thread = new Thread(() => ThreadProc(cancelToken)) {
                    IsBackground = true
                };
                _thread.Start();

                base.Start(); //yes, after callback pipe/server is ready. Because plugin assumes callback connection before any connection from plugin.
            }
            catch (Exception exn)
            {
                Log?.Error("Plugins: Failed to start binary plugin with callbacks ", exn);
                // Cleanup releases whatever was created before the failure; its null checks cover
                // the pieces that were never reached. The exception is then rethrown to the
                // caller.
                Cleanup();
                throw;
            }
        }

        private void ThreadProc(CancellationToken cancel)
        {
            try
            {
                // Run blocks on this thread until it stops. A cancellation is logged as info and
                // any other exception as a warning. Neither is rethrown, so the background thread
                // simply ends.
                _callbackServer.Run(cancel);
            }
            catch (OperationCanceledException)
            {
                Log?.Info("Plugins: Plugin callback server was stopped");
            }
            catch (Exception exn)
            {
                Log?.Warn("Plugins: There was a problem running plugin callback server", exn);
            }
        }

        internal override void Stop()
        {
            base.Stop();
            Cleanup();
        }

        private void Cleanup()
        {
            _cancel?.Cancel();
            _cancel = null;

            _callbackServer?.Dispose();
            _callbackServer = null;
            
            _callbackPipe?.Dispose();
            _callbackPipe = null;
            
            // Join comes after the token has been cancelled, so the thread is only waited on once
            // it has been told to stop.
            _thread?.Join();
            _thread = null;
        }

    }
}
