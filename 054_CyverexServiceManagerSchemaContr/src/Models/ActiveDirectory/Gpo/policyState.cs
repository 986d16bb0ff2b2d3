/*
 * Enabled = 0 is the default and NotConfigured is 2, unlike enforcementMode.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

public enum policyState
{
    Enabled,
    Disabled,
    NotConfigured
}
