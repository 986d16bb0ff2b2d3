/*
 * Supplies the current UTC time and a clock correction measured against an NTP server. The
 * pool.ntp.org addresses are resolved once and cached in a field, and each query uses the first
 * cached address.
 */
using Cyverex.ServiceManager.Common.Contracts;
using GuerrillaNtp;
using log4net;
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Common
{
    public class TimeService : ITimeService
    {
        private readonly ILog logger;
        private IPAddress[] ntpServers = null;

        public TimeService(ILog logger)
        {
            this.logger = logger;
        }

        public DateTime GetSystemTime()
        {
            return DateTime.UtcNow;
        }

        public async Task<TimeSpan> GetCorrectionOffsetAsync(CancellationToken token)
        {
            try
            {
                IPAddress ntp = await GetNtpServerAsync(token);
                if (ntp != null)
                {
                    logger.Info($"Checking global time. NTP Server: {ntp}");
                    var ntpClient = new NtpClient(ntp);
                    var ntpTime = await ntpClient.QueryAsync(token);
                    return ntpTime.CorrectionOffset;
                }
            }
            catch (Exception ex)
            {
                logger.Warn("Failed to check NTP time", ex);
            }

            // Any failure, or no address, yields a zero correction.
            return TimeSpan.Zero;
        }

        private async Task<IPAddress> GetNtpServerAsync(CancellationToken token)
        {
            // A lookup that throws or returns nothing leaves the cache empty, so the next call
            // resolves again.
            if (ntpServers == null || !ntpServers.Any())
            {
                ntpServers = await Dns.GetHostAddressesAsync("pool.ntp.org", token);
            }

            return ntpServers?.FirstOrDefault();
        }
    }
}
