/*
 * Converts IPv4 addresses to and from 32-bit integers in network order and tests whether an
 * address lies in a CIDR range.
 */
using Cyverex.ServiceManager.Resources;
using System;
using System.Net;
using System.Text.RegularExpressions;

namespace Cyverex.ServiceManager.ForestRecovery
{
    public static class IpAddressHelper
    {
        public static uint ToUInt32IpAddress(string address)
        {
            var ip = IPAddress.Parse(address);

            var str = ip.GetAddressBytes();

            if (BitConverter.IsLittleEndian)
                Array.Reverse(str);
            return BitConverter.ToUInt32(str, 0);
        }

        public static string FromUInt32IpAddress(uint address)
        {
            var ip = BitConverter.GetBytes(address);

            if (BitConverter.IsLittleEndian)
                Array.Reverse(ip);

            return new IPAddress(ip).ToString();
        }

        public static (string subnet, int mask) SplitRange(string range)
        {
            // The regex checks shape only. An octet above 255 fails later in IPAddress.Parse, and
            // the mask is not limited to 32.
            var regex = new Regex(@"^(\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3})\/(\d{1,2})$");

            var match = regex.Match(range);

            if (!match.Success)
                throw new ArgumentException(Errors.FailedParsingCIDR);

            var address = match.Groups[1].Value;
            var mask = int.Parse(match.Groups[2].Value);

            return (address, mask);
        }

        public static bool IsAddressInSubnet(string address, string subnet)
        {
            (string network, int mask) = SplitRange(subnet);

            uint ipAddress = ToUInt32IpAddress(address);

            uint networkAddress = ToUInt32IpAddress(network);

            // This parses as a shift by 32 minus mask. Mask 24 gives 0xFFFFFF00. Mask 0 is handled
            // apart because C# masks the shift count to five bits, so a shift by 32 would leave
            // every bit set.
            uint bitmask = mask == 0 ? 0u : UInt32.MaxValue << 32 - mask;

            return ((ipAddress & bitmask) == (networkAddress & bitmask));
        }
    }
}
