/*
 * Result of IDcDiscoverService.WaitForDCAvailableAsync: found host, its IPv4 address, and errors.
 */
namespace Cyverex.Agent.ForestRecovery.Common.Contracts
{
    public class DcDiscoverResult
    {
        public string HostName { get; set; }
        public string IPv4Address { get; set; }
        public string[] Errors { get; set; }
    }
}
