/*
 * Eight values numbered 0 to 7 in declaration order, with Unknown last.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

public enum keyExchangeAlgorithm
{
    DH1,
    DH2,
    ECDH256,
    ECDH384,
    DH2048,
    SHA256,
    SHA384,
    Unknown
}
