/*
 * Declares protecting and unprotecting values, in both string and byte-array forms.
 */
namespace Cyverex.ServiceManager.Common.Contracts.Encryption;

public interface IDataEncryption
{
    string Protect(string value);
    string Unprotect(string value);
    byte[] Protect(byte[] value);
    byte[] Unprotect(byte[] value);
}
