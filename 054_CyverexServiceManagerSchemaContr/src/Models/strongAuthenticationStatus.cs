/*
 * undefined = 0 is the default; enforced is 3.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models;

public enum strongAuthenticationStatus
{
    undefined,
    disabled,
    enabled,
    enforced
}
