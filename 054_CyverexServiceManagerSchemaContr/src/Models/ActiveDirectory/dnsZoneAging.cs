/*
 * A uint on/off pair: Disabled = 0, Enabled = 1.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory;

public enum dnsZoneAging : uint
{
    Disabled = 0,
    Enabled = 1
}
