/*
 * Not flags: Unknown is 3, All is 4 and Any is 5.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

public enum firewallProfile
{
    Public,
    Private,
    Domain,
    Unknown,
    All,
    Any
}
