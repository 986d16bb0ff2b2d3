/*
 * NotConfigured = -1, so the zero default is No.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

public enum nrptFallback
{
    NotConfigured = -1,
    No,
    Yes,
    Private
}
