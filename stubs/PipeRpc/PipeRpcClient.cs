// Stand-in for the PipeRpc library (not served here): calls a method by name on the object that the
// PipeRpcServer at the other end of the pipe serves, and waits for its answer.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace PipeRpc
{
    public class PipeRpcClient : IDisposable
    {
        /// <summary>How long a call waits for the other side to connect to a pipe it has not joined yet.</summary>
        private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(30);

        private readonly TwoWayPipe _pipe;
        private readonly object _lock = new object();

        public PipeRpcClient(TwoWayPipe pipe)
        {
            _pipe = pipe;
        }

        public void Invoke(string method, params object[] args)
        {
            Call(method, args);
        }

        public T Invoke<T>(string method, params object[] args)
        {
            var result = Call(method, args);
            return result == null || result.Type == JTokenType.Null ? default(T) : result.ToObject<T>(Wire.Serializer);
        }

        private JToken Call(string method, object[] args)
        {
            lock (_lock)
            {
                Stream stream;
                using (var connect = new CancellationTokenSource(ConnectTimeout))
                {
                    try
                    {
                        stream = _pipe.GetStreamAsync(connect.Token).GetAwaiter().GetResult();
                    }
                    catch (OperationCanceledException)
                    {
                        throw new PipeRpcException($"Nobody connected to pipe '{_pipe}' within {ConnectTimeout}");
                    }
                }
                var request = new Request
                {
                    Method = method,
                    Args = (args ?? new object[0]).Select(a => a == null ? JValue.CreateNull() : JToken.FromObject(a, Wire.Serializer)).ToArray()
                };
                Wire.WriteAsync(stream, request, CancellationToken.None).GetAwaiter().GetResult();
                var response = Wire.ReadAsync<Response>(stream, CancellationToken.None).GetAwaiter().GetResult();
                if (response == null)
                {
                    throw new PipeRpcException($"The pipe closed before '{method}' answered");
                }
                if (response.Error != null)
                {
                    throw new PipeRpcException(response.Error);
                }
                return response.Result;
            }
        }

        public void Dispose()
        {
        }
    }
}
