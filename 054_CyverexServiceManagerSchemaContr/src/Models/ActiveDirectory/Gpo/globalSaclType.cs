/*
 * File = 0 is the default; Registry is 1.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

public enum globalSaclType
{
    File,
    Registry
}
