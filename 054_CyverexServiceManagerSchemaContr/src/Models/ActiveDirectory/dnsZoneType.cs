/*
 * Byte zone kinds 0 to 5, with Cache as zero.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory;

public enum dnsZoneType : byte
{
    Cache = 0,
    Primary = 1,
    Secondary = 2,
    Stub = 3,
    Forwarder = 4,
    SecondaryCache = 5,
}
