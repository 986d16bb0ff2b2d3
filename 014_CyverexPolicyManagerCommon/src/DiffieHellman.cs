/*
 * Wraps R._e and R._d with fixed arguments: a passphrase and salt from EH, upper-cased and wrapped
 * in braces, the string "SHA1", the number 2, an init vector assembled from EH pieces, and a key
 * size of 256. The P variants take the passphrase from the caller's SecureString instead, unless
 * that string is empty.
 */
using System.Security;
using Cyverex.PolicyManager.Common.Misc;

namespace Cyverex.PolicyManager.Common
{
    public class DiffieHellman
    {
        public const string Mask = "********";
        private const int KeySize = 256;

        public static string EcDiffieHellman(string s)
        {
            return R._e(s, GetPassPhrase(), GetSaltValue(), "SHA1", 2, GetInitVector(), GetKeySize());
        }

        public static string DcDiffieHellman(string s)
        {
            return R._d(s, GetPassPhrase(), GetSaltValue(), "SHA1", 2, GetInitVector(), GetKeySize());
        }

        public static string EcDiffieHellmanP(string s, SecureString ss)
        {
            // ss must not be null because its Length is read directly. When ss is empty, the
            // built-in passphrase is used, so decrypting with DcDiffieHellmanP needs the same
            // SecureString that was used to encrypt, or an empty one on both sides.
            return R._e(s, ss.Length == 0 ? GetPassPhrase() : ss.ToInsecureStr(), GetSaltValue(), "SHA1", 2, GetInitVector(), GetKeySize());
        }

        public static string DcDiffieHellmanP(string s, SecureString ss)
        {
            return R._d(s, ss.Length == 0 ? GetPassPhrase() : ss.ToInsecureStr(), GetSaltValue(), "SHA1", 2, GetInitVector(), GetKeySize());
        }

        private static int GetKeySize() => KeySize;

        private static string GetPassPhrase() => "{" + $"{EH.getGt4().ToUpper()}" + "}";

        private static string GetSaltValue() => "{" + $"{EH.getGt5().ToUpper()}" + "}";

        private static string GetInitVector() => "@" + $"{1:d}{EH.gt1()}c{EH.gt2()}{4}{EH.gt3()}{"F6g"}{7}{EH.gt4()}";
    }
}
