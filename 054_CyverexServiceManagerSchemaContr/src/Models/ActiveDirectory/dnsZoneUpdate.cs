/*
 * uint update modes: Off is 0, Unsecure 1 and Secure 2.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory;

public enum dnsZoneUpdate : uint
{
    Off = 0,
    Unsecure = 1,
    Secure = 2
}
