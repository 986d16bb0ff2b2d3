/*
 * Turns a sequence of modified GPO objects into one details list component per object, each
 * listing the entries added, removed or changed inside it. TransformGpo clones a template
 * DetailsList for every item, reads the item's new and old values as arrays of JObject, and passes
 * them to GroupByKeyPath. That method pairs old and new entries sharing a path and identifier,
 * using Key for case-insensitive matching and Value to hold both sides. Each pair becomes a
 * ModifiedObject row, and the rows are grouped by path in the resulting list.
 */
using Cyverex.ServiceManager.UIScheme.Core;
using Cyverex.ServiceManager.UIScheme.Core.BasicInputs;
using Cyverex.ServiceManager.UIScheme.Core.Lists;
using Cyverex.ServiceManager.UIScheme.Extentions;
using Cyverex.ServiceManager.UIScheme.Scheme;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyverex.ServiceManager.UIScheme.Transformers
{
    internal class GpoTransformers
    {
        /// <summary>
        /// Components come back in the same order as gpoItems; an empty input yields an empty list.
        /// </summary>
        public static IEnumerable<UIComponent> TransformGpo(IUISchemeContext parentContext, DetailsList detailsList, IEnumerable<ModifiedObject> gpoItems, Schema.Contracts.Models.Schema.effectiveAnnotation[] annotations)
        {
            var components = new List<UIComponent>();

            foreach (var gpoItem in gpoItems)
            {
                var id = gpoItem.Id;
                var context = parentContext.CreateChildContext($"{parentContext.SchemePath}/{id}", null, null, null, id, null, null, null, false, false, null, false, null);

                // Each item gets its own clone, so setting Label, Items, Id and GroupBy below
                // leaves the template and earlier components untouched; Columns is then reassigned
                // from the template.
                var clonedDetailsList = ObjectCloner.Clone<DetailsList>(detailsList, false);

                clonedDetailsList.Label = gpoItem.PropertyName;
                clonedDetailsList.Columns = detailsList.Columns;

                // A null value falls back to an empty sequence; a value that is not a sequence of
                // objects leaves the array null, and GroupByKeyPath skips that side.
                var newListItems = (gpoItem.NewValue ?? Enumerable.Empty<object>()) as IEnumerable<object>;
                var newProps = newListItems?.Cast<JObject>().ToArray();

                var oldListItems = (gpoItem.OldValue ?? Enumerable.Empty<object>()) as IEnumerable<object>;
                var oldProps = oldListItems?.Cast<JObject>().ToArray();

                var actionItems = new List<ModifiedObject>();

                foreach (var pair in GroupByKeyPath(oldProps, newProps))
                {
                    var path = pair.Key.Path;
                    var idname = pair.Key.IdName;
                    var newValue = pair.Value.New;
                    var oldValue = pair.Value.Old;

                    // The display name comes from whichever side exists, preferring new: an added
                    // entry has only New, a removed one only Old. Without a Name property the
                    // identifier value is shown.
                    var value = newValue ?? oldValue;
                    var name = value?[GpoProps.Name]?.ToString() ?? idname;

                    var valueModified = new ModifiedProperties(newValue, oldValue, annotations);

                    // When ModifiedProperties reports a single value for a side, that value
                    // replaces the whole object on that side; the path is made readable, so
                    // "Root/Child" shows as "Root > Child".
                    var actionItem = new ModifiedObject
                    {
                        PropertyName = name,
                        Id = idname,
                        NewValue = valueModified.IsNewSingleValue ? valueModified.NewSingleValue : (JObject)newValue,
                        OldValue = valueModified.IsOldSingleValue ? valueModified.OldSingleValue : (JObject)oldValue,
                        Path = path.Replace("/", " > ")
                    };

                    actionItems.Add(actionItem);
                }

                var pks = clonedDetailsList;
                {
                    pks.Items = actionItems.ToArray();
                    // Joins the template id and item id, e.g. "gpo" and "7" give "gpo_7", so each
                    // cloned list gets a distinct id.
                    pks.Id = $"{detailsList.Id}_{id}";
                    pks.GroupBy = GpoProps.Path;
                    components.Add(pks);
                }
            }

            return components;
        }

        /// <summary>
        /// New entries are read first and old ones second, so a key present on both sides ends with
        /// both New and Old set; within one side a repeated key keeps the later entry.
        /// </summary>
        internal static Dictionary<Key, Value> GroupByKeyPath(JObject[] oldGpoProps, JObject[] newGpoProps)
        {
            var groupedDict = new Dictionary<Key, Value>();

            void FillFrom(JObject[] items, Func<JObject, Value> create, Action<Value, JObject> update)
            {
                if (items != null)
                {
                    foreach (var prop in items)
                    {
                        var path = prop[GpoProps.Path].ToString();
                        // UniqueId is preferred over Name; if the chosen property is missing or
                        // null, the first property other than Path supplies the identifier, and an
                        // entry with no such property is skipped.
                        var idname = prop.ContainsKey(GpoProps.UniqueId) ? GpoProps.UniqueId : GpoProps.Name;
                        var id = prop[idname]?.Value<string>();

                        if (id == null)
                        {
                            idname = prop.Properties().Where(o => o.Name != GpoProps.Path).Select(o => o.Name).FirstOrDefault();
                            if (idname == null)
                            {
                                continue;
                            }

                            id = prop[idname]?.ToString();
                        }

                        // The key holds the identifier value, not the property it came from, so
                        // old {Path:"A", Name:"x"} and new {Path:"a", UniqueId:"X"} form one pair.
                        var valueKey = new Key(path, id);
                        if (groupedDict.TryGetValue(valueKey, out var value))
                        {
                            update(value, prop);
                        }
                        else
                        {
                            groupedDict[valueKey] = create(prop);
                        }
                    }
                }
            }

            FillFrom(newGpoProps, prop => new Value { New = prop }, (value, prop) => value.New = prop);
            FillFrom(oldGpoProps, prop => new Value { Old = prop }, (value, prop) => value.Old = prop);

            return groupedDict;
        }

        internal class Key : IEquatable<Key>
        {
            public string Path { get; set; }
            public string IdName { get; set; }

            public Key(string path, string id)
            {
                this.Path = path;
                this.IdName = id;
            }

            public override int GetHashCode()
            {
                // Both parts are hashed case-insensitively, matching Equals, so keys differing
                // only in case land in the same bucket.
                return StringComparer.OrdinalIgnoreCase.GetHashCode(Path) ^ StringComparer.OrdinalIgnoreCase.GetHashCode(IdName);
            }

            public override bool Equals(object obj)
            {
                if (obj == null || this.GetType() != obj.GetType())
                {
                    return false;
                }

                return this.Equals((Key)obj);
            }

            public bool Equals(Key other)
            {
                return other.Path.Equals(Path, StringComparison.OrdinalIgnoreCase) &&
                       other.IdName.Equals(IdName, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Either side stays null when the entry exists only in the old or only in the new data.
        /// </summary>
        internal class Value
        {
            public JObject Old { get; set; }
            public JObject New { get; set; }
        }
    }
}
