/*
 * Rewrites a comma-separated list of properties from old names to new ones using a supplied map,
 * where each item is a name optionally followed by "~" and a value. Migrate parses the input with
 * ParseProperties and drops items named in the removal list. It maps the rest, throwing
 * NotMigratedParamException that names every unmapped item. It then appends the additional
 * properties and, for sort settings, strips the values before rejoining the list with commas.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Cyverex.PolicyManager.MigrateRules
{
    internal sealed class PropertyMigrator
    {
        /// <summary>
        /// Keyed by old property name; each value's Name is the new name, which may itself already
        /// carry a "~" value. Lookups use whatever comparer the caller built this dictionary with.
        /// </summary>
        private readonly Dictionary<string, FilterPropertyValue> propertyMap;

        public PropertyMigrator(Dictionary<string, FilterPropertyValue> propertyMap)
        {
            this.propertyMap = propertyMap;
        }

        /// <summary>
        /// Example: expression "Name~x,Dept", map Name→"DisplayName" and Dept→"Department~Sales",
        /// additional "Title,name", nothing removed. Name becomes "DisplayName~x" and Dept keeps
        /// its mapped "Department~Sales". "name" is skipped because an old property already has
        /// that name, and "Title" is appended, giving "DisplayName~x,Department~Sales,Title".
        /// </summary>
        public string Migrate(string expression, string additionalPropertiesStr, string propertiesToRemoveStr, bool isSortSetting = false)
        {
            // A null, empty or whitespace expression is returned unchanged before the removal and
            // additional lists are read, so no additional properties are added to an empty
            // setting.
            if (string.IsNullOrWhiteSpace(expression))
            {
                return expression;
            }

            // Turned into an array because it is searched once for each existing and each
            // additional property; only names are compared, and any values in the removal list are
            // ignored.
            var propertiesToRemove = (string.IsNullOrWhiteSpace(propertiesToRemoveStr) ? new List<(string name, string value)>() : ParseProperties(propertiesToRemoveStr)).ToArray();
            var existingProperties = ParseProperties(expression);
            var migratedProperties = new List<string>();
            var notMigratedProperties = new List<string>();

            // Simple migration one to one
            foreach (var existingProperty in existingProperties)
            {
                if (propertiesToRemove.Any(a => StringComparer.OrdinalIgnoreCase.Equals(a.name, existingProperty.name)))
                {
                    continue;
                }

                // Unknown names, null map entries and entries with a blank Name are collected
                // instead of thrown one at a time, so the exception can list every failing name at
                // once.
                if (!propertyMap.TryGetValue(existingProperty.name, out var newFilterProperty) || newFilterProperty == null || string.IsNullOrWhiteSpace(newFilterProperty.Name))
                {
                    notMigratedProperties.Add(existingProperty.name);
                    continue;
                }

                string newName = newFilterProperty.Name;

                // The old value is carried over only when the mapped name has no "~" of its own; a
                // value in the mapping takes precedence and the old one is dropped.
                if (!string.IsNullOrWhiteSpace(existingProperty.value) && !newName.Contains("~"))
                {
                    newName = newName + "~" + existingProperty.value;
                }

                migratedProperties.Add(newName);
            }

            // Any unmapped property aborts the whole migration, additional properties included;
            // removed properties were skipped above and so never trigger this.
            if (notMigratedProperties.Count > 0)
            {
                string unMigratedList = string.Join(",", notMigratedProperties);
                throw new NotMigratedParamException(string.Format(Resource.Migration_Status_PropertyPartial, unMigratedList));
            }

            if (!string.IsNullOrWhiteSpace(additionalPropertiesStr))
            {
                foreach (var ap in ParseProperties(additionalPropertiesStr))
                {
                    if (propertiesToRemove.Any(a => StringComparer.OrdinalIgnoreCase.Equals(a.name, ap.name)))
                    {
                        continue;
                    }

                    // Compared case-insensitively against the old, unmapped names, not against the
                    // migrated names.
                    if (existingProperties.Any(a => StringComparer.OrdinalIgnoreCase.Equals(a.name, ap.name)))
                    {
                        // Only add additional property if not already included.
                        continue;
                    }

                    // Additional properties bypass propertyMap and are written back in their own
                    // name~value form.
                    string mapKey = ap.name;

                    if (!string.IsNullOrWhiteSpace(ap.value))
                    {
                        mapKey = mapKey + "~" + ap.value;
                    }

                    // Duplicates are detected on the full name~value string ignoring case, so
                    // "Title~a" and "Title~b" would both be kept.
                    if (!migratedProperties.Contains(mapKey, StringComparer.OrdinalIgnoreCase))
                    {
                        migratedProperties.Add(mapKey);
                    }
                }
            }

            if (isSortSetting)
            {
                List<string> sortList = new List<string>();
                // The pattern removes everything from the first "~" to the end, so "DisplayName~x"
                // becomes "DisplayName"; names without "~" are left as they are.
                migratedProperties.ForEach(p => { sortList.Add(Regex.Replace(p, @"\~.+", "")); });
                migratedProperties = sortList;
            }

            return string.Join(",", migratedProperties);
        }

        private static IEnumerable<(string name, string value)> ParseProperties(string propertiesStr)
        {
            // Empty items from doubled or trailing commas are discarded. Names and values are not
            // trimmed, so " Name" and "Name" count as different names.
            var createdAttributeList = propertiesStr.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            var res = new List<(string name, string value)>();
            foreach (var item in createdAttributeList)
            {
                // Empty segments are dropped: "a~b" gives ("a","b"), "a" gives ("a", null), and in
                // "a~b~c" only "b" is kept as the value.
                var propSplit = item.Split(new char[] { '~' }, StringSplitOptions.RemoveEmptyEntries);
                res.Add((propSplit[0], propSplit.Length > 1 ? propSplit[1] : null));
            }

            return res;
        }
    }
}
