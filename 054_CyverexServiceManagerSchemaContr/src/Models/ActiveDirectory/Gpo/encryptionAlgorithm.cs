/*
 * Item3DES is 1, between DES at 0 and AES128 at 2; Unknown is 8.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

public enum encryptionAlgorithm
{
    DES,
    Item3DES,
    AES128,
    AES192,
    AES256,
    AESGCM128,
    AESGCM192,
    AESGCM256,
    Unknown
}
