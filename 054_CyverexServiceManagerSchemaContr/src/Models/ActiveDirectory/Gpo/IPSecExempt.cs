/*
 * Unknown = -4 sets neither the NeighborDiscovery bit (1) nor the ICMP bit (2).
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

[Flags]
public enum IPSecExempt
{
    None = 0,
    NeighborDiscovery = 1,
    ICMP = 2,
    Unknown = -4
}
