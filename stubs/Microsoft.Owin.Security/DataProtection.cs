// Stand-in for the Microsoft.Owin.Security package (not served by any registry here): the data protector and
// secure data format interfaces the public API's token and code protectors implement.
namespace Microsoft.Owin.Security.DataProtection
{
    public interface IDataProtector
    {
        byte[] Protect(byte[] userData);

        byte[] Unprotect(byte[] protectedData);
    }
}

namespace Microsoft.Owin.Security
{
    public interface ISecureDataFormat<TData>
    {
        string Protect(TData data);

        TData Unprotect(string protectedText);
    }
}
