/*
 * Command that updates DNS and cleans up entries for removed domain controllers, named
 * CleanupAndUpdateDNS.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Agents
{
    [DisplayName("Update and Cleanup DNS Entries For Removed DCs")]
    public class dnsCleanupCommand : forestAgentCommand
    {
        public dnsCleanupCommand()
        {
            objectType = "cyverex.graph.dnsCleanupCommand";
            name = "CleanupAndUpdateDNS";
        }

        /// <summary>
        /// removedDCs and removedIPs are separate string arrays, so nothing in the type ties an
        /// entry in one to an entry in the other. restoredControllers, by contrast, pairs each host
        /// name with its address in a hostAddress.
        /// </summary>
        public string[]? removedDCs
        {
            get => GetMember<string[]?>();
            set => SetMember(value);
        }
        public string[]? removedIPs
        {
            get => GetMember<string[]?>();
            set => SetMember(value);
        }
        public hostAddress[]? restoredControllers
        {
            get => GetMember<hostAddress[]?>();
            set => SetMember(value);
        }
    }
}
