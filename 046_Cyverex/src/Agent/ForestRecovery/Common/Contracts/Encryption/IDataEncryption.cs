/*
 * Declares paired Protect and Unprotect operations for both strings and byte arrays.
 */
namespace Cyverex.Agent.ForestRecovery.Common.Contracts.Encryption
{
    public interface IDataEncryption
    {
        string Protect(string value);
        string Unprotect(string value);
        byte[] Protect(byte[] value);
        byte[] Unprotect(byte[] value);
    }
}
