/*
 * Enum of volume encryption methods numbered 0 to 7, with None as the zero default.
 */
namespace Cyverex.Agent.ForestRecovery.Storage.Contracts
{
    public enum EncryptionMethod
    {
        None = 0,
        Aes128Diffuser = 1,
        Aes256Diffuser = 2,
        Aes128 = 3,
        Aes256 = 4,
        Hardware = 5,
        XtsAes128 = 6,
        XtsAes256 = 7
    }
}
