/*
 * NotConfigured = -1; the zero default is Default, then Both = 1.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

public enum nrptQuery
{
    NotConfigured = -1,
    Default,
    Both
}
