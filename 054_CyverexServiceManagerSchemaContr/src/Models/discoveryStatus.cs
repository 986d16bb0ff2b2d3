/*
 * pending = 0 is the default; expired is 2.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models;

public enum discoveryStatus
{
    pending,
    discovered,
    expired
}
