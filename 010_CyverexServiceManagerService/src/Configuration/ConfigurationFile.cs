/*
 * Keeps the application's JSON settings file current. A static patch step folds a newly delivered
 * defaults file into the live settings. Instance methods replace one top-level section or reload
 * the configuration. Files are read into ExpandoObject trees, compared and merged recursively, and
 * written back with shared serializer settings. The target path is a static field that the
 * constructor may switch to the Development file, so Patch writes to whichever target was set
 * before it ran.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;

namespace Cyverex.ServiceManager.Service.Configuration
{
    public class ConfigurationFile : Contracts.IConfigurationFile
    {
        /// <summary>
        /// Shared by every instance and by the static Patch. Once any instance switches it to the
        /// Development file, it stays switched for all of them.
        /// </summary>
        private static string currentAppConfig = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        private readonly IConfigurationRoot configurationRoot;
        /// <summary>
        /// Every serialization error is marked handled, so unreadable parts are skipped instead of
        /// thrown. Null-valued properties are left out when writing, and the output is indented.
        /// </summary>
        private static readonly JsonSerializerSettings jsonSettings = GetJsonSettings();

        public ConfigurationFile(IWebHostEnvironment environment, IConfigurationRoot configurationRoot)
        {
            // settings
            {
                this.configurationRoot = configurationRoot;

                // The target moves away from appsettings.json only in the Development environment,
                // and only when the Development file exists next to the binaries.
                if (environment.IsDevelopment())
                {
                    var path = Path.Combine(AppContext.BaseDirectory, "appsettings.Development.json");

                    if (File.Exists(path))
                    {
                        currentAppConfig = path;
                    }
                }
            }
        }

        private static JsonSerializerSettings GetJsonSettings()
        {
            return new JsonSerializerSettings()
            {
                TypeNameHandling = TypeNameHandling.None,
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                DateTimeZoneHandling = DateTimeZoneHandling.Utc,
                NullValueHandling = NullValueHandling.Ignore,
                MissingMemberHandling = MissingMemberHandling.Ignore,
                Error = (sender, args) => { args.ErrorContext.Handled = true; },
                Formatting = Formatting.Indented
            };
        }

        public static void Patch()
        {
            var originalAppConfig = Path.Combine(AppContext.BaseDirectory, "appsettings.original");
            var preservedAppconfig = Path.Combine(AppContext.BaseDirectory, "appsettings.preserved");

            // Any exception ends the patch silently. Steps already done, such as the preserved
            // copy, stay in place.
            try
            {
                // Nothing is touched unless a delivered original is waiting and the target file
                // exists.
                if (File.Exists(originalAppConfig) && File.Exists(currentAppConfig))
                {
                    ExpandoObject result = null;

                    // With no preserved copy, the live file stands in for it. On this first run,
                    // every scalar that the original sets differently replaces the live value.
                    if (!File.Exists(preservedAppconfig))
                    {
                        // The delivered original is copied to the preserved copy before the merged
                        // result is written. Deleting the original last means the patch runs once
                        // per delivered original.
                        result = PatchConfigFile(currentAppConfig, originalAppConfig, currentAppConfig);
                    }
                    else
                    {
                        // Later deliveries are compared against the previous original. Only
                        // defaults that changed between deliveries override values in the live
                        // file.
                        result = PatchConfigFile(preservedAppconfig, originalAppConfig, currentAppConfig);
                    }

                    // backup original
                    File.Copy(originalAppConfig, preservedAppconfig, true);

                    // write
                    File.WriteAllText(currentAppConfig, JsonConvert.SerializeObject(result, jsonSettings));

                    // cleanup 
                    File.Delete(originalAppConfig);
                }
            }
            catch { }
        }

        /// <summary>
        /// Replaces the whole top-level property with the serialized section and rewrites the file;
        /// the other keys are written back as read. The in-memory configuration is not refreshed
        /// until Reload is called.
        /// </summary>
        public void Set(string name, object section)
        {
            var appConfig = ReadSettingsFile(currentAppConfig);

            TrySet(appConfig, name, section);

            File.WriteAllText(currentAppConfig, JsonConvert.SerializeObject(appConfig, jsonSettings));
        }

        public void Reload()
        {
            configurationRoot.Reload();
        }

        /// <summary>
        /// Merge takes the delivered original in its current position and the live settings in its
        /// upgraded position. The live tree is therefore the one changed, and it is returned for
        /// writing.
        /// </summary>
        private static ExpandoObject PatchConfigFile(string preservedSettingsFile, string originalSettingsFile, string settingsFile)
        {
            var preserved = ReadSettingsFile(preservedSettingsFile);
            var current = ReadSettingsFile(settingsFile);
            var upgraded = ReadSettingsFile(originalSettingsFile);

            Merge(preserved, upgraded, current, Array.Empty<string>());

            return current;
        }

        /// <summary>
        /// Walks the union of keys in current and preserved and writes only into upgraded. Keys
        /// found only in upgraded are left alone.
        /// </summary>
        private static void Merge(ExpandoObject preserved, ExpandoObject current, ExpandoObject upgraded, IEnumerable<string> path)
        {
            var keys = current.Select(i => i.Key).Concat(preserved.Select(i => i.Key)).Distinct().ToArray(); ;

            foreach (var key in keys)
            {
                var preservedItem = TryGet(preserved, key, out var preservedValue) ? preservedValue : default;
                var currentItem = TryGet(current, key, out var currentValue) ? currentValue : default;

                // This is a reference comparison on object, so it only filters out keys that are
                // missing or null on both sides. Equal scalars from separate reads still go on to
                // the checks below.
                if (preservedItem != currentItem)
                {
                    var upgradedItem = TryGet(upgraded, key, out var upgradedvalue) ? upgradedvalue : default;

                    // A key new since preserved is added only when upgraded lacks it, so an
                    // existing value in upgraded wins. A key dropped from current is left as it
                    // is.
                    if (currentItem != null && preservedItem == null)
                    {
                        if (upgradedItem == null)
                        {
                            TrySet(upgraded, key, currentItem);
                        }
                    }
                    else if (currentItem == null && preservedItem != null)
                    {
                        // do nothing
                    }
                    else
                    {
                        // same type check
                        if (currentItem.GetType() == preservedItem.GetType())
                        {
                            // Reaching here means both values have the same runtime type. A JSON
                            // integer (read as long) against a fractional number (read as double)
                            // is skipped entirely.
                            if (preservedItem is ExpandoObject)
                            {
                                // A missing nested object in upgraded is first created empty and
                                // attached, so the recursion has somewhere to write. A non-object
                                // value already there is kept, and the key is skipped.
                                if (upgradedItem == null)
                                {
                                    upgradedItem = new ExpandoObject();

                                    TrySet(upgraded, key, upgradedItem);
                                }
                                else if (!(upgradedItem is ExpandoObject))
                                {
                                    continue;
                                }

                                Merge(preservedItem as ExpandoObject, currentItem as ExpandoObject, upgradedItem as ExpandoObject, path.Concat(new[] { key }));
                            }
                            else if (currentItem is IEnumerable<object>)
                            {
                                // same type check
                                if (upgradedItem is IEnumerable<object>)
                                {
                                    // The lists are copied so MergeArrays can append to the
                                    // upgraded copy. The key is reassigned only when something was
                                    // appended.
                                    var preservedList = (preservedItem as IEnumerable<object>).ToList();
                                    var currentList = (currentItem as IEnumerable<object>).ToList();
                                    var upgradedList = (upgradedItem as IEnumerable<object>).ToList();

                                    if (MergeArrays(preservedList, currentList, upgradedList))
                                    {
                                        TrySet(upgraded, key, upgradedList.ToArray());
                                    }
                                }
                            }
                            else
                            {
                                // The current value replaces upgraded when it changed since
                                // preserved or when upgraded lacks the key. For example, preserved
                                // 5, current 8, upgraded 6 gives 8. Preserved 5, current 5,
                                // upgraded 6 keeps 6.
                                if (!currentItem.Equals(preservedItem) || upgradedItem == null)
                                {
                                    TrySet(upgraded, key, currentItem);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Lets SequenceEqual compare elements by the deep ObjEquals rules.
        /// </summary>
        internal class Comparer : IEqualityComparer<object>
        {
            public bool Equals(object a, object b)
            {
                return ObjEquals(a, b);
            }

            public int GetHashCode(object a)
            {
                return a.GetHashCode();
            }
        }

        private static ExpandoObject ReadSettingsFile(string filePath)
        {
            return JsonConvert.DeserializeObject<ExpandoObject>(File.ReadAllText(filePath), jsonSettings);
        }

        /// <summary>
        /// Appends each current item that is in neither preserved nor upgraded, compared deeply,
        /// and returns whether upgraded grew. A duplicate in current is added once, since the
        /// second copy is then found in upgraded. For example, preserved [a,b], current [a,b,c],
        /// upgraded [a,x] yields [a,x,c] and true.
        /// </summary>
        private static bool MergeArrays(List<object> preserved, List<object> current, List<object> upgraded)
        {
            var count = upgraded.Count;

            foreach (var currentItem in current)
            {
                var preservedExists = preserved.Any(o => ObjEquals(o, currentItem));

                if (!preservedExists)
                {
                    var upgradedExists = upgraded.Any(u => ObjEquals(u, currentItem));

                    if (!upgradedExists)
                    {
                        upgraded.Add(currentItem);
                    }
                }
            }

            return count < upgraded.Count;
        }

        /// <summary>
        /// ExpandoObject exposes its members as a string-keyed dictionary, so lookup goes through
        /// that view.
        /// </summary>
        private static bool TryGet(ExpandoObject expando, string name, out object result)
        {
            return ((IDictionary<string, object>)expando).TryGetValue(name, out result);
        }

        /// <summary>
        /// Adds the key or overwrites an existing value.
        /// </summary>
        private static void TrySet(ExpandoObject expando, string name, object value)
        {
            if (expando is IDictionary<string, object> dict)
            {
                dict[name] = value;
            }
        }

        /// <summary>
        /// Order matters: [1,2] and [2,1] are unequal. Differing counts return false before any
        /// element is compared.
        /// </summary>
        private static bool ArrayEquals(IEnumerable<object> left, IEnumerable<object> right)
        {
            if (left.Count() != right.Count())
            {
                return false;
            }

            return left.SequenceEqual(right, new Comparer());
        }

        /// <summary>
        /// Null equals only null, and different runtime types never match. Objects compare key by
        /// key; anything else uses its own Equals.
        /// </summary>
        private static bool ObjEquals(object left, object right)
        {
            if (left == null || right == null)
            {
                return left == right;
            }

            if (left.GetType() != right.GetType())
            {
                return false;
            }

            if (left is ExpandoObject)
            {
                return ExpandoEquals(left as ExpandoObject, right as ExpandoObject);
            }

            return left.Equals(right);
        }

        /// <summary>
        /// Equal counts plus every left key found on the right means the key sets match. Each value
        /// pair then has to pass the same null, type, nested-object and Equals checks, with lists
        /// compared through ArrayEquals.
        /// </summary>
        private static bool ExpandoEquals(ExpandoObject left, ExpandoObject right)
        {
            var leftDictionary = (left as IDictionary<string, object>);
            var rightDictionary = (right as IDictionary<string, object>);

            if (leftDictionary.Count != rightDictionary.Count)
            {
                return false;
            }

            foreach (var pair in leftDictionary)
            {
                if (!rightDictionary.TryGetValue(pair.Key, out var rightValue))
                {
                    return false;
                }

                if (pair.Value == null || rightValue == null)
                {
                    if (rightValue != pair.Value)
                    {
                        return false;
                    }
                }
                else if (pair.Value.GetType() != rightValue.GetType())
                {
                    return false;
                }
                else if (pair.Value is ExpandoObject)
                {
                    if (!ExpandoEquals(pair.Value as ExpandoObject, rightValue as ExpandoObject))
                    {
                        return false;
                    }
                }
                else if (pair.Value is IEnumerable<object>)
                {
                    // Strings are IEnumerable<char>, not IEnumerable<object>, so they skip this
                    // branch and are compared with Equals below.
                    if (!ArrayEquals(pair.Value as IEnumerable<object>, rightValue as IEnumerable<object>))
                    {
                        return false;
                    }
                }
                else
                {
                    if (!pair.Value.Equals(rightValue))
                    {
                        return false;
                    }
                }
            }

            return true;
        }
    }
}
