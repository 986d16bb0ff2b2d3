/*
 * Not a Flags enum despite its name: None is 0, Domain 1 and Forest 2.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory;

public enum dcPromoConvertFlag : uint
{
    None = 0,
    Domain = 1,
    Forest = 2
}
