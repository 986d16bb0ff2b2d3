/*
 * Allow = 0 is the default; Unknown is 3.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

public enum firewallRuleAction
{
    Allow,
    Block,
    ByPass,
    Unknown
}
