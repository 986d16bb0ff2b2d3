/*
 * Disable = 0 is the default; Unknown is 7, the last value.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

public enum perfectForwardSecrecy
{
    Disable,
    EnabledDHFromPhase1,
    ReKeyDH1,
    ReKeyDH2,
    ReKeyDH2048,
    ReKeyECDH256,
    ReKeyECDH384,
    Unknown
}
