/*
 * Utf8WithoutMapping = 0 is the default; Punycode is 2.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

public enum nrptEncoding : uint
{
    Utf8WithoutMapping,
    Utf8WithMapping,
    Punycode
}
