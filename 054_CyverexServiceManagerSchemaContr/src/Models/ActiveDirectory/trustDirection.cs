/*
 * biDirectional (3) equals inbound | outbound numerically, though this is not a Flags enum.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory;

public enum trustDirection
{
    disabled = 0,
    inbound = 1,
    outbound = 2,
    biDirectional = 3
}
