/*
 * NotConfigured = 0, so the default value means not configured.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

public enum enforcementMode
{
    NotConfigured,
    Enabled,
    Disabled
}
