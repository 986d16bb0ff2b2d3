/*
 * NotConfigured = 0 is the default; BlockAll is 3.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

public enum firewallState
{
    NotConfigured,
    Allow,
    Block,
    BlockAll
}
