/*
 * Supplies the pieces DiffieHellman builds its passphrase, salt and init vector from. getGt4 and
 * getGt5 each Base64-decode the string from PtLockAccount.gt, read it as UTF-8 and cut a
 * 36-character window from it; the salt window starts at twice the passphrase window's index. Each
 * result is cached in a static field, so only the first call does the decoding.
 */
using System;

namespace Cyverex.PolicyManager.Common
{
    public static class EH
    {
        private static string _passPhrase;
        private static string _saltValue;
        private const int FragmentLength = 36;
        private const int OffsetSeed = 3;

        public static string gt1()
        {
            return $"{0xB2:x}".ToUpper();
        }

        public static string gt2()
        {
            return $"{0x3D:x}".ToUpper();
        }

        public static string gt3()
        {
            return $"{0xE5:x}".ToLower();
        }

        public static string gt4() => "H8";

        public static string getGt4()
        {
            if (!string.IsNullOrWhiteSpace(_passPhrase))
            {
                return _passPhrase;
            }

            var r = Convert.FromBase64String(PtLockAccount.gt());
            _passPhrase = System.Text.Encoding.UTF8.GetString(r);
            const int count = FragmentLength;
            const int n = OffsetSeed;
            // The start index comes from writing OffsetSeed and its doubled value side by side,
            // twice, as decimal text and parsing that text. Substring throws if the decoded text
            // is too short for the window.
            _passPhrase = _passPhrase.Substring(Convert.ToInt32($"{n}{n << 1}{n}{n << 1}"), count);
            return _passPhrase;
        }

        public static string getGt5()
        {
            if (!string.IsNullOrWhiteSpace(_saltValue))
            {
                return _saltValue;
            }

            var r = Convert.FromBase64String(PtLockAccount.gt());
            _saltValue = System.Text.Encoding.UTF8.GetString(r);
            const int count = FragmentLength;
            const int n = OffsetSeed;
            _saltValue = _saltValue.Substring(Convert.ToInt32($"{n}{n << 1}{n}{n << 1}") * 2, count);
            return _saltValue;
        }
    }
}
