/*
 * The only member is 1, so the zero default has no name.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory;

public enum compoundAceType
{
    Impersonation = 1
}
