/*
 * NotConfigured = -1; zero is No, then Default is 1 and Use is 2.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

public enum ntptDirectProxyType
{
    NotConfigured = -1,
    No,
    Default,
    Use
}
