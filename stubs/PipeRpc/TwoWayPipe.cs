// Stand-in for the PipeRpc library (not served here): one duplex pipe between a host and a child process.
// Create() opens a named pipe that listens; its ToString() is the name the child passes to Connect().
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;

namespace PipeRpc
{
    public sealed class TwoWayPipe : IDisposable
    {
        private readonly string _name;
        private readonly NamedPipeServerStream _server;
        private readonly NamedPipeClientStream _client;
        private readonly SemaphoreSlim _connect = new SemaphoreSlim(1, 1);

        private TwoWayPipe(string name, NamedPipeServerStream server, NamedPipeClientStream client)
        {
            _name = name;
            _server = server;
            _client = client;
        }

        /// <summary>Opens a new pipe that waits for the other side to connect.</summary>
        public static TwoWayPipe Create()
        {
            var name = "piperpc_" + Guid.NewGuid().ToString("N");
            var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            return new TwoWayPipe(name, server, null);
        }

        /// <summary>Connects to a pipe that another process created, by the name it handed on.</summary>
        public static TwoWayPipe Connect(string name, int timeoutMs = 30000)
        {
            var client = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
            client.Connect(timeoutMs);
            return new TwoWayPipe(name, null, client);
        }

        /// <summary>
        /// The child's end of a named pipe is opened by the child itself, so the host holds no copy of it:
        /// nothing to release.
        /// </summary>
        public void DisposeLocalCopy()
        {
        }

        internal async Task<Stream> GetStreamAsync(CancellationToken cancel)
        {
            if (_client != null)
            {
                return _client;
            }
            await _connect.WaitAsync(cancel).ConfigureAwait(false);
            try
            {
                if (!_server.IsConnected)
                {
                    await _server.WaitForConnectionAsync(cancel).ConfigureAwait(false);
                }
            }
            finally
            {
                _connect.Release();
            }
            return _server;
        }

        public override string ToString() => _name;

        public void Dispose()
        {
            _server?.Dispose();
            _client?.Dispose();
        }
    }
}
