/*
 * Not flags: Unknown is 3 and All is 4.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

public enum interfaceType
{
    Wireless,
    RemoteAccess,
    LAN,
    Unknown,
    All,
}
