// One of the three fragment classes that PtLockAccount joins into a key. The key is not in the sources:
// its four parts are declared here with no value, so the key stays missing and EH/DiffieHellman fail at run time.
namespace Cyverex.PolicyManager.Common
{
    static class c2
    {
        internal static readonly string s1;
        internal static readonly string s2;
        internal static readonly string s3;
        internal static readonly string s4;
    }
}
