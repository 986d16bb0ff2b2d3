// Stand-in for the GuerrillaNtp package (not served by any registry here): a plain SNTP (RFC 4330) query over UDP
// with the members the service calls, NtpClient(address).QueryAsync(token).CorrectionOffset.
using System;
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace GuerrillaNtp
{
    public class NtpClient
    {
        private static readonly DateTime Epoch = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private readonly IPEndPoint endpoint;

        public NtpClient(IPAddress address, int port = 123)
        {
            endpoint = new IPEndPoint(address, port);
        }

        public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(1);

        public async Task<NtpResponse> QueryAsync(CancellationToken token = default)
        {
            using var udp = new UdpClient(endpoint.AddressFamily);
            var request = new byte[48];
            request[0] = 0x23; // leap indicator 0, version 4, mode 3 (client)
            var sent = DateTime.UtcNow;
            WriteTimestamp(request, 40, sent);
            await udp.SendAsync(request, endpoint, token);

            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeout.CancelAfter(Timeout);
            var reply = await udp.ReceiveAsync(timeout.Token);
            var received = DateTime.UtcNow;
            return NtpResponse.FromPacket(reply.Buffer, sent, received);
        }

        internal static DateTime ReadTimestamp(byte[] packet, int offset)
        {
            ulong seconds = BinaryPrimitives.ReadUInt32BigEndian(packet.AsSpan(offset));
            ulong fraction = BinaryPrimitives.ReadUInt32BigEndian(packet.AsSpan(offset + 4));
            return Epoch.AddTicks((long)(seconds * TimeSpan.TicksPerSecond + (fraction * TimeSpan.TicksPerSecond >> 32)));
        }

        private static void WriteTimestamp(byte[] packet, int offset, DateTime time)
        {
            var ticks = (ulong)(time - Epoch).Ticks;
            BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(offset), (uint)(ticks / TimeSpan.TicksPerSecond));
            BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(offset + 4), (uint)((ticks % TimeSpan.TicksPerSecond << 32) / TimeSpan.TicksPerSecond));
        }
    }

    public class NtpResponse
    {
        /// <summary>
        /// How far the local clock must be moved to match the server: ((T2 - T1) + (T3 - T4)) / 2.
        /// </summary>
        public TimeSpan CorrectionOffset { get; private set; }

        internal static NtpResponse FromPacket(byte[] packet, DateTime sent, DateTime received)
        {
            if (packet.Length < 48)
                throw new InvalidOperationException("The NTP reply is shorter than 48 bytes.");

            var serverReceived = NtpClient.ReadTimestamp(packet, 32);
            var serverSent = NtpClient.ReadTimestamp(packet, 40);
            return new NtpResponse { CorrectionOffset = ((serverReceived - sent) + (serverSent - received)) / 2 };
        }
    }
}
