// Stand-in for the PipeRpc library (not served here): the wire form of a call, one length-prefixed JSON
// message per request and per answer.
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PipeRpc
{
    internal class Request
    {
        public string Method { get; set; }
        public JToken[] Args { get; set; }
    }

    internal class Response
    {
        public JToken Result { get; set; }
        public string Error { get; set; }
    }

    internal static class Wire
    {
        internal static readonly JsonSerializer Serializer = JsonSerializer.CreateDefault(new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.None });

        internal static async Task WriteAsync(Stream stream, object message, CancellationToken cancel)
        {
            var body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message));
            var frame = new byte[4 + body.Length];
            BitConverter.GetBytes(body.Length).CopyTo(frame, 0);
            body.CopyTo(frame, 4);
            await stream.WriteAsync(frame, 0, frame.Length, cancel).ConfigureAwait(false);
            await stream.FlushAsync(cancel).ConfigureAwait(false);
        }

        /// <summary>Returns null when the other side closed the pipe.</summary>
        internal static async Task<T> ReadAsync<T>(Stream stream, CancellationToken cancel) where T : class
        {
            var head = new byte[4];
            if (!await FillAsync(stream, head, cancel).ConfigureAwait(false))
            {
                return null;
            }
            var body = new byte[BitConverter.ToInt32(head, 0)];
            if (!await FillAsync(stream, body, cancel).ConfigureAwait(false))
            {
                return null;
            }
            return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(body));
        }

        private static async Task<bool> FillAsync(Stream stream, byte[] buffer, CancellationToken cancel)
        {
            var read = 0;
            while (read < buffer.Length)
            {
                var n = await stream.ReadAsync(buffer, read, buffer.Length - read, cancel).ConfigureAwait(false);
                if (n == 0)
                {
                    return false;
                }
                read += n;
            }
            return true;
        }
    }

    /// <summary>An error that the called side raised, or a broken pipe.</summary>
    public class PipeRpcException : Exception
    {
        public PipeRpcException(string message) : base(message)
        {
        }
    }
}
