using System.Collections.Generic;

namespace Cyverex.PolicyManager
{
    /// <summary>
    /// Copy-on-write changes of a dictionary that readers use without a lock: the change is made on a copy, which
    /// then replaces the reference, so a reader always sees a whole dictionary (writers still lock among themselves).
    /// </summary>
    internal static class CopyGenOnWrite
    {
        public static void SetValue<TKey, TValue>(ref Dictionary<TKey, TValue> dictionary, TKey key, TValue value)
        {
            var copy = new Dictionary<TKey, TValue>(dictionary, dictionary.Comparer);
            copy[key] = value;
            dictionary = copy;
        }

        public static void Remove<TKey, TValue>(ref Dictionary<TKey, TValue> dictionary, TKey key)
        {
            if (!dictionary.ContainsKey(key))
                return;

            var copy = new Dictionary<TKey, TValue>(dictionary, dictionary.Comparer);
            copy.Remove(key);
            dictionary = copy;
        }
    }
}
