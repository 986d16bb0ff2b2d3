/*
 * undefined = 0 is the default; synced is 2.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models;

public enum syncStatus
{
    undefined,
    inCloud,
    synced
}
