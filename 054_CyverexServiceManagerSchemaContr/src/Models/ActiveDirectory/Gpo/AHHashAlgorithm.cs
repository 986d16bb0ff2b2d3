/*
 * Sequential values from MD5 = 0 up to Unknown = 6.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

public enum AHHashAlgorithm
{
    MD5,
    SHA1,
    SHA256,
    AESGMAC128,
    AESGMAC192,
    AESGMAC256,
    Unknown
}
