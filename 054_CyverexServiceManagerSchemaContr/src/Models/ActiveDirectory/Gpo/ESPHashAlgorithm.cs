/*
 * The first six members match AHHashAlgorithm by number; Unknown here is 9.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

public enum ESPHashAlgorithm
{
    MD5,
    SHA1,
    SHA256,
    AESGMAC128,
    AESGMAC192,
    AESGMAC256,
    AESGCM128,
    AESGCM192,
    AESGCM256,
    Unknown
}
