/*
 * NotConfigured = -1, so the default value is Default (0), not NotConfigured.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

public enum networkLocationDependency
{
    NotConfigured = -1,
    Default,
    Yes,
    No
}
