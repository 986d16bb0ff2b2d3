using Cyverex.ServiceManager.Resources;

namespace Cyverex.ServiceManager.Common.Contracts;

public static class IpAddressHelper
{
    /// <summary>
    ///     Converts an IP address to its 32 bit unsigned integer representation
    /// </summary>
    public static uint ToUInt32IpAddress(string address)
    {
        // Parse throws on invalid text; an IPv6 address gives 16 bytes, and only the first four
        // are read below.
        var bytes = System.Net.IPAddress.Parse(address).GetAddressBytes();
        if (BitConverter.IsLittleEndian) Array.Reverse(bytes);
        return BitConverter.ToUInt32(bytes, 0);
    }

    /// <summary>
    ///     Converts a 32 bit unsigned representation of an IP address to its textual representation
    /// </summary>
    public static string FromUInt32IpAddress(uint address)
    {
        var bytes = BitConverter.GetBytes(address);
        if (BitConverter.IsLittleEndian) Array.Reverse(bytes);
        return new System.Net.IPAddress(bytes).ToString();
    }

    /// <summary>
    ///     Splits out the <i>v4</i> range e.g. 192.168.1.0/24 - Doesn't support <i>v6</i>
    /// </summary>
    /// <exception cref="ArgumentException"></exception>
    public static (string Address, int Prefix) SplitRange(string range)
    {
        // Each octet only has to be 1 to 3 digits, so values above 255 pass here and fail later in
        // IPAddress.Parse. A prefix of 33 to 99 also passes this check.
        var match = System.Text.RegularExpressions.Regex.Match(range, @"^(\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3})\/(\d{1,2})$");
        if (!match.Success)
            throw new ArgumentException(Errors.FailedParsingCIDR);
        return (match.Groups[1].Value, int.Parse(match.Groups[2].Value));
    }

    /// <summary>
    ///     Checks if a CIDR subnet contains an IP address <i>v4</i> only
    /// </summary>
    public static bool IsAddressInSubnet(string address, string subnet)
    {
        var split = SplitRange(subnet);
        var ipAddress = split.Address;
        var prefixLength = split.Prefix;
        var ipAddressDecimal = ToUInt32IpAddress(address);
        var networkAddressDecimal = ToUInt32IpAddress(ipAddress);
        // Prefix 0 is handled on its own because a 32-bit shift by 32 does nothing; /24 gives mask
        // 0xFFFFFF00.
        var mask = prefixLength == 0 ? 0u : uint.MaxValue << (32 - prefixLength);
        return (ipAddressDecimal & mask) == (networkAddressDecimal & mask);
    }
}
