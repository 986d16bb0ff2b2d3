/*
 * gt concatenates the fragments of three providers, in the order C, A, B, and caches the result in
 * a static field so later calls return it directly. Each provider joins four fields of c1, c2 or
 * c3 in its own fixed order. EH Base64-decodes the result and cuts pieces from it.
 */
using System.Linq;

namespace Cyverex.PolicyManager.Common
{
    public static class PtLockAccount
    {
        static string _answer = string.Empty;

        public static string gt()
        {
            if (!string.IsNullOrWhiteSpace(_answer))
            {
                return _answer;
            }

            // The order of the providers and of each _parts array fixes the resulting string.
            // Changing either changes every value EH and DiffieHellman derive from it.
            foreach (var l in new object[] {new FragmentProviderC(), new FragmentProviderA(), new FragmentProviderB()}.Select(o => o as FragmentProvider))
            {
                _answer += l.GetFragment();
            }

            return _answer;
        }
    }

    abstract class FragmentProvider
    {
        public abstract string GetFragment();
    }

    class FragmentProviderA : FragmentProvider
    {
        static string[] _parts = {c1.s1, c1.s4, c1.s2, c1.s3};

        public override string GetFragment()
        {
            return string.Join("", _parts);
        }
    }

    class FragmentProviderB : FragmentProvider
    {
        static string[] _parts = {c2.s4, c2.s1, c2.s3, c2.s2};

        public override string GetFragment()
        {
            return string.Join("", _parts);
        }
    }

    class FragmentProviderC : FragmentProvider
    {
        static string[] _parts = {c3.s3, c3.s2, c3.s4, c3.s1};

        public override string GetFragment()
        {
            return string.Join("", _parts);
        }
    }
}
