/*
 * Writes named sections into a JSON settings file next to the executable, and merges three JSON
 * object trees. The constructor picks the file once: a settings file named after the machine if
 * one exists, otherwise the shared appsettings.config.json. Set reads that file into an
 * ExpandoObject, replaces one top-level key and rewrites the whole file using the shared
 * serializer settings. Reload asks the injected configuration root to reread its sources. Merge
 * walks the preserved, current and upgraded trees key by key, copying into upgraded what current
 * changed relative to preserved, and relies on the structural equality methods below.
 */
using Cyverex.Agent.ForestRecovery.Common.Contracts.Configuration;
using log4net;
using Microsoft.Extensions.Configuration;

using Newtonsoft.Json;

using System.Dynamic;

namespace Cyverex.Agent.ForestRecovery.Common;
public class ConfigurationFile : IConfigurationFile
{
    /// <summary>
    /// Chosen once in the constructor; every Set call reads and rewrites this same path.
    /// </summary>
    private readonly string currentAppConfig;

    private readonly IConfigurationRoot configurationRoot;

    public ConfigurationFile(IConfigurationRoot configurationRoot)
    {
        this.configurationRoot = configurationRoot;

        // For example, on a machine named SRV1 this is appsettings.SRV1.json in the base
        // directory. If that file is absent, the fallback path is used even when it is missing
        // too; Set then starts from an empty object and creates the file.
        currentAppConfig = Path.Combine(AppContext.BaseDirectory,
            "appsettings." + Environment.MachineName + ".json");
        if (!File.Exists(currentAppConfig))
            currentAppConfig = Path.Combine(AppContext.BaseDirectory, "appsettings.config.json");
    }

    public void Set(string name, object section)
    {
        // This is a read-modify-write of the whole file: other top-level keys survive, but the
        // named key is replaced wholesale, not merged. Set never reloads configurationRoot itself.
        var config = ReadSettingsFile(currentAppConfig);
        TrySet(config, name, section);

        File.WriteAllText(currentAppConfig, JsonConvert.SerializeObject(config, jsonSettings));
    }

    public void Reload()
    {
        configurationRoot.Reload();
    }

    static readonly JsonSerializerSettings jsonSettings = GetJsonSettings();

    private static void Merge(
        ExpandoObject preserved,
        ExpandoObject current,
        ExpandoObject upgraded, IEnumerable<string> path)
    {
        foreach (var key in current.Select(i => i.Key)
            .Concat(preserved.Select(i => i.Key))
            .Distinct()
            .ToArray())
        {
            // TryGet leaves a missing key as null, so an absent key and an explicit null are
            // treated alike here.
            TryGet(preserved, key, out var preservedItem);
            TryGet(current, key, out var currentItem);

            if (preservedItem == currentItem)
                continue;

            TryGet(upgraded, key, out var upgradedItem);

            // A key that is in preserved but gone from current leaves upgraded untouched, so
            // removals are not carried over.
            if (currentItem is null && preservedItem is not null)
            {
                // removed
                continue;
            }
            else if (currentItem is not null && preservedItem is null)
            {
                if (upgradedItem is null)
                    TrySet(upgraded, key, currentItem);
            }
            else if (currentItem!.GetType() != preservedItem!.GetType())
            {
                // If the value's type changed between preserved and current, upgraded keeps its
                // own value.
                continue;
            }
            else if (preservedItem is ExpandoObject po)
            {
                // A nested object missing from upgraded is created empty so the recursion can fill
                // it. If upgraded holds a non-object at this key, upgraded's value wins.
                if (upgradedItem is null)
                {
                    upgradedItem = new ExpandoObject();
                    TrySet(upgraded, key, upgradedItem);
                }
                else if (upgradedItem is not ExpandoObject)
                    continue;

                Merge(preservedItem as ExpandoObject, currentItem as ExpandoObject, upgradedItem as ExpandoObject, path.Concat(new[] { key }));
            }
            else if (currentItem is IEnumerable<object>)
            {
                // Arrays are merged only when upgraded also has an array at this key; otherwise
                // upgraded keeps what it has.
                if (upgradedItem is IEnumerable<object>)
                {
                    var array = (preservedItem as IEnumerable<object>).ToList();
                    var currentArray = (currentItem as IEnumerable<object>).ToList();
                    var upgradedArray = (upgradedItem as IEnumerable<object>).ToList();

                    if (MergeArrays(array, currentArray, upgradedArray))
                        TrySet(upgraded, key, upgradedArray.ToArray());
                }
            }
            else
            {
                // For example, preserved 80, current 8080 and upgraded 443 gives 8080. With
                // preserved and current both 80 and upgraded 443, the result stays 443. A key that
                // upgraded lacks takes current's value.
                if (
                    !currentItem.Equals(preservedItem) ||
                    upgradedItem is null)
                    TrySet(upgraded, key, currentItem);
            }
        }
    }

    internal class Comparer : IEqualityComparer<object>
    {
        public bool Equals(object a, object b) => ConfigurationFile.ObjEquals(a, b);
    
        public int GetHashCode(object a) => a.GetHashCode();
    }

    private static ExpandoObject ReadSettingsFile(string filePath)
    {
        if (!File.Exists(filePath))
            return new ExpandoObject();

        var dataAsJson = File.ReadAllText(filePath);
        // Parse errors are swallowed by the Error handler, so a damaged file can yield a partial
        // or empty object.
        return JsonConvert.DeserializeObject<ExpandoObject>(dataAsJson, jsonSettings) ?? new ExpandoObject();
    }

    private static JsonSerializerSettings GetJsonSettings()
    {
        return new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.None,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            DateTimeZoneHandling = DateTimeZoneHandling.Utc,
            NullValueHandling = NullValueHandling.Ignore,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            Error = (sender, args) => { args.ErrorContext.Handled = true; },
            Formatting = Formatting.Indented,
        };
    }

    private static bool MergeArrays
        (List<object> preserved, 
        List<object> current, 
        List<object> upgraded)
    {
        // The count is taken before adding so the return value reports growth. For example,
        // preserved [1,2], current [1,3] and upgraded [2,4]: 1 is skipped as already preserved,
        // and 3 is appended, giving [2,4,3] and returning true.
        var count = upgraded.Count;
        foreach (var currentItem in current)
        {
            if (preserved.Any(o => ObjEquals(o, currentItem)))
                // item removed
                continue;

            if (upgraded.Any(u => ObjEquals(u, currentItem)))
                // item exists
                continue;

            // new item.
            upgraded.Add(currentItem);
        }
        
        return count < upgraded.Count;
    }

    private static bool TryGet(ExpandoObject expando, string name, out object result)
    {
        var dict = expando as IDictionary<string, object>;
        return dict.TryGetValue(name, out result);
    }

    static void TrySet(ExpandoObject expando, string name, object value)
    {
        var dict = expando as IDictionary<string, object>;
        if (dict is not null)
            dict[name] = value;
    }

    private static bool ArrayEquals(IEnumerable<object> left, IEnumerable<object> right)
    {
        if (left.Count() != right.Count())
            return false;

        // The comparison is order-sensitive, so [1,2] and [2,1] are unequal; nested objects
        // compare structurally through ObjEquals.
        var comparer = new Comparer();
        return left.SequenceEqual(right, comparer);
    }

    private static bool ObjEquals(object left, object right)
    {
        // Two nulls are equal; one null against a value is not.
        if (left is null || right is null)
            return left == right;

        // Values of different runtime types are unequal even if they would compare equal
        // numerically.
        if (left.GetType() != right.GetType())
            return false;

        if (left is ExpandoObject)
            return ExpandoEquals(left as ExpandoObject, right as ExpandoObject);

        return left.Equals(right);
    }

    private static bool ExpandoEquals(ExpandoObject left, ExpandoObject right)
    {
        var l = left as IDictionary<string, object>;
        var r = right as IDictionary<string, object>;

        // With equal counts, finding every left key in right means the key sets match.
        if (l.Count != r.Count)
            return false;

        foreach (var leftItem in l)
        {
            if (!r.TryGetValue(leftItem.Key, out var rightItem))
                return false;

            if (leftItem.Value is null || rightItem is null)
            {
                // Reached when at least one side is null; they match only if both are null.
                if (rightItem != leftItem.Value)
                    return false;
                else
                    continue;
            }

            if (leftItem.Value!.GetType() != rightItem!.GetType())
                return false;
            
            if (leftItem.Value! is ExpandoObject)
            {
                if (ExpandoEquals(
                    leftItem.Value as ExpandoObject,
                    rightItem as ExpandoObject))
                    continue;

                return false;
            }
            else if (leftItem.Value! is IEnumerable<object>)
            {
                if (ArrayEquals(
                    leftItem.Value as IEnumerable<object>,
                    rightItem as IEnumerable<object>))
                    continue;

                return false;
            }

            if (!leftItem.Value!.Equals(rightItem))
                return false;
        }

        return true;
    }
}
