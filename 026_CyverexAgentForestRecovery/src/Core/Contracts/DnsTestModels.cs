using System.Net;

namespace Cyverex.Agent.ForestRecovery.Core.Contracts
{
    /// <summary>
    /// The output of Test-DnsServer as CheckDNSServer reads it: the server tested and the result.
    /// </summary>
    public class DnsServerTestResult
    {
        public IPAddress IPAddress { get; set; }
        public DnsServerTestStatus Result { get; set; }
        public TimeSpan RoundTripTime { get; set; }
    }

    /// <summary>
    /// Test-DnsServer's result names; CheckDNSServer compares the text with Success.
    /// </summary>
    public enum DnsServerTestStatus
    {
        Success,
        NoResponse,
        NotDnsServer
    }
}

namespace Cyverex.Agent.ForestRecovery.ServiceModel
{
    /// <summary>
    /// A record of Resolve-DnsName's output as CheckIsolation reads it: the name and its IPv4 address.
    /// </summary>
    public class DnsRecord
    {
        public string Name { get; set; }
        public string IP4Address { get; set; }
    }
}
