/*
 * Never = 0 is the default; Unknown = -1 sits below it.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

public enum IPSecThroughNAT
{
    Never = 0,
    ServerBehindNAT,
    ServerAndClientBehindNAT,
    Unknown = -1
}
