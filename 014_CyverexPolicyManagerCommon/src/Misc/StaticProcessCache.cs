/*
 * Holds one thread-safe dictionary of named objects, shared across the whole process through
 * static members. CacheObj exposes the same dictionary that the get, set and clear methods use.
 */
using System.Collections.Concurrent;
namespace Cyverex.PolicyManager.Common.Misc
{
public static class StaticProcessCache
{
    private static ConcurrentDictionary<string, object> GlobalHashTable = new ConcurrentDictionary<string, object>();
    public static ConcurrentDictionary<string, object> CacheObj { get { return GlobalHashTable; } }

    public static object GetGlobalParameter(string name)
    {
        // An absent name returns null, so it can't be told apart from a name stored with a null
        // value.
        if (GlobalHashTable.TryGetValue(name, out object value))
        {
            return value;
        }

        return null;
    }

    public static void ClearGlobalHashTable()
    {
        GlobalHashTable.Clear();
    }

    public static void SetGlobalParameter(string name, object obj)
    {
        GlobalHashTable[name] = obj;
    }
}
}
