/*
 * Stores an object's data as a sorted, case-insensitive map of named values and converts those
 * values to a requested type only when they are read. Values enter through Set, the indexer,
 * Merge, the constructors or JSON extension data, and leave through the Get overloads, which pass
 * the raw value to ConvertType. GetNested walks a path by converting each step to GraphObject and
 * recursing on the rest of the path. Clone and SetPropertyCopy use CopyPropertyValue to duplicate
 * nested GraphObjects and their arrays. Merge stores the same value references, and converting to
 * a non-abstract subclass reuses the same Properties dictionary.
 */
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Cyverex.ServiceManager.Schema.Contracts.Models
{
    public class GraphObject
    {
        /// <summary>
        /// Keys that ToString shows, in this order; keys that are not set are skipped.
        /// </summary>
        static readonly string[] displayProps = new[] { "objectName", "objectType", "originalId", "id" };

        public GraphObject()
        {
            // Keys compare ordinally and ignore case, so "Id" and "id" are the same entry.
            Properties = new SortedDictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        }

        public GraphObject(GraphObject source)
        {
            // Entries are copied into a new dictionary, but the values are not duplicated; Clone
            // copies nested GraphObjects.
            Properties = new SortedDictionary<string, object>(source.Properties, StringComparer.OrdinalIgnoreCase);
        }

        public GraphObject(IDictionary<string, object> props)
        {
            Properties = new SortedDictionary<string, object>(props, StringComparer.OrdinalIgnoreCase);
        }

        public GraphObject(JObject props)
        {
            // Unlike the other constructors, no StringComparer is passed here; the dictionary is
            // whatever Json.NET builds from the JObject.
            Properties = props.ToObject<SortedDictionary<string, object>>();
        }

        /// <summary>
        /// NotMapped keeps Entity Framework from mapping the dictionary, and JsonExtensionData
        /// makes Json.NET put unmatched JSON members into it and write them back as top-level
        /// members.
        /// </summary>
        [NotMapped]
        [JsonExtensionData]
        public SortedDictionary<string, object> Properties { get; set; }

        public object this[string name]
        {
            get => Get(name);
            // Goes through Set without preserveNulls, so assigning null removes the key.
            set => Set(name, value);
        }

        public object Get(string name)
        {
            // A null name is answered here because SortedDictionary throws on a null key.
            if (name == null || this == null)
                return null;

            // A missing key leaves obj null, so absent and explicitly null entries read alike;
            // IsValueSet and IsNullValue tell them apart.
            Properties.TryGetValue(name, out object obj);
            return obj;
        }

        public T Get<T>(string name, T defaultValue = default)
        {
            if (name == null || this == null)
                return defaultValue;

            if (!Properties.TryGetValue(name, out object result) || result == null)
                return defaultValue;

            // If conversion fails, the caller's default is returned: Get<int>("n", -1) on "abc"
            // fails in ChangeType, finds no constructor and gives -1.
            var value = ConvertType(result, typeof(T));
            if (value == null)
                return defaultValue;

            return (T)value;
        }

        public T GetNested<T>(params string[] path)
        {
            if(path == null || !path.Any())
                return default;

            if (path.Length == 1)
                return Get<T>(path.First(), default);

            // Each step before the last must convert to GraphObject; for ("a", "b") a missing or
            // unconvertible "a" ends the walk with the default.
            var result = Get<GraphObject>(path.First(), null);
            if (result == null)
                return default;
            return result.GetNested<T>(path.Skip(1).ToArray());
        }

        public object GetNested(params string[] path)
        {
            if (path == null || !path.Any())
                return null;

            // Only the last segment is read raw, with no conversion.
            if (path.Length == 1)
                return Get(path.First());

            var result = Get<GraphObject>(path.First(), null);
            if (result == null)
                return default;
            return result.GetNested(path.Skip(1).ToArray());
        }

        /// <summary>
        /// Counterpart of Get&lt;T&gt; for a type known only at run time; a missing or null entry
        /// gives null rather than a default.
        /// </summary>
        public object Get(string name, Type type)
        {
            if (!Properties.TryGetValue(name, out object result) || result == null)
                return null;

            return ConvertType(result, type);
        }

        public T GetAny<T>(params string[] names)
        {
            foreach (var item in names)
            {
                // The first name with a non-null value wins even if its conversion fails:
                // GetAny<int>("x", "y") with x = "abc" returns 0 without reading y.
                if(IsNotNullValue(item))
                    return Get<T>(item, default);
            }
            return default;
        }

        public bool IsAnySet(params string[] names)
        {
            if (names == null)
                return false;

            // A key counts as set even when it holds null.
            return names.Any(n => IsValueSet(n));
        }

        public bool IsEmpty()
        {
            return !Properties.Any();
        }

        public int Count()
        {
            return Properties.Count;
        }

        public void Clear()
        {
            Properties.Clear();
        }

        public bool IsValueSet(string name)
        {
            return Properties.ContainsKey(name);
        }

        public bool IsNullValue(string name)
        {
            return Properties.TryGetValue(name, out object value) && value == null;
        }

        public bool IsNotNullValue(string name)
        {
            return Properties.TryGetValue(name, out object value) && value != null;
        }

        public void Set(string name, object value, bool preserveNulls = false)
        {
            // A null value removes the key unless preserveNulls is true, so null entries come only
            // from preserveNulls, SetMember, Clone, the constructors or JSON.
            if(value == null && !preserveNulls)
            {
                Remove(name);
                return;
            }
            Properties[name] = value;
        }

        public void SetPropertyCopy(string name, object value, bool preserveNulls = false)
        {
            // Nested GraphObjects and arrays of them are cloned, so later changes to the source do
            // not reach this object.
            value = CopyPropertyValue(value);
            Set(name, value, preserveNulls);
        }

        public bool Remove(string name)
        {
            return Properties.Remove(name);
        }

        public string Dump()
        {
            // Each entry becomes an indented "key : value" line, joined with CRLF; nested objects
            // are expanded through DumpValue.
            return string.Join("\r\n", Properties.Select(p => "    "+p.Key+" : "+ DumpValue(p.Value)));
        }

        public string[] DumpToArray()
        {
            return Properties.Select(p => p.Key + " : " + DumpValue(p.Value)).ToArray();
        }

        public void Merge(GraphObject graph, bool preserveNulls = false)
        {
            if (graph == null)
                return;
            foreach (var item in graph.Properties)
            {
                // Values are stored by reference, and a null in graph removes the key here unless
                // preserveNulls is set.
                Set(item.Key, item.Value, preserveNulls);
            }
        }
        public void Merge(GraphObject graph, string[] properties, bool preserveNulls = false)
        {
            if (graph == null)
                return;
            foreach (var item in properties)
            {
                // A name absent from graph reads as null, so it removes that key from this object
                // unless preserveNulls is set.
                Set(item, graph.Get(item), preserveNulls);
            }
        }

        public string[] GetPropertyNames()
        {
            // Properties has a public setter, so a null dictionary gives an empty array here.
            return Properties?.Keys.ToArray() ?? Array.Empty<string>();
        }

        public GraphObject Clone()
        {
            GraphObject subclassed = null;
            Type type = GetType();
            // GraphObject itself fails IsSubclassOf, so a plain object takes the new() path below.
            if (type.IsAbstract == false && type.IsSubclassOf(typeof(GraphObject)))
            {
                try
                {
                    subclassed = Activator.CreateInstance(GetType()) as GraphObject;
                }
                catch { }
            }
            // A subclass without a usable parameterless constructor falls back to a plain
            // GraphObject.
            subclassed ??= new();
            Copy(subclassed);
            return subclassed;
        }

        public T Clone<T>() where T : GraphObject, new()
        {
            // The caller chooses the clone's type, which may differ from this object's runtime
            // type.
            var clone = new T();
            Copy(clone);
            return clone;
        }

        /// <summary>
        /// This public method lets foreach run over the object directly, yielding entries in sorted
        /// key order.
        /// </summary>
        public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
        {
            return Properties.GetEnumerator();
        }

        /// <summary>
        /// Called from a subclass property, CallerMemberName supplies the property name, so the key
        /// equals the property name.
        /// </summary>
        protected T GetMember<T>([CallerMemberName] string memberNameOrIndex = null)
        {
            return Get(memberNameOrIndex, default(T));
        }

        protected void SetMember(object member, [CallerMemberName] string memberNameOrIndex = null)
        {
            // preserveNulls is true, so setting a property to null keeps its key with a null
            // value.
            Set(memberNameOrIndex, member, true);
        }

        public override string ToString()
        {
            // With objectName "A" and id 5 set, this gives "objectName: A id: 5".
            var res = string.Join(' ',displayProps.Where(item => IsValueSet(item)).Select((string item) => $"{item}: {Get(item)}"));
            // No display key set gives an empty string, so the base type name is returned instead.
            if (!res.Any())
                return base.ToString();
            return res;
        }

        string DumpValue(object value)
        {
            switch(value)
            {
                // string[] is matched before the general cases; its items are joined with LF, not
                // CRLF.
                case string[] arr:
                    return string.Join("\n", arr);
                case GraphObject g:
                    return g?.Dump();
                case IEnumerable<GraphObject> coll:
                    return string.Join("\n", coll.Select(a => a.Dump()));
                default:
                    return value?.ToString();
            }
        }

        /// <summary>
        /// Only GraphObjects and sequences of them are duplicated; all other values, including
        /// other collections, are returned unchanged.
        /// </summary>
        object CopyPropertyValue(object value)
        {
            switch (value)
            {
                case GraphObject graph:
                    value = graph.Clone();
                    break;
                case IEnumerable<GraphObject> coll:
                    var graphs = coll.Select(item => item.Clone()).ToArray();
                    // An array such as Foo[] keeps its element type through a new array; a List
                    // gives a null element type and becomes GraphObject[].
                    var elType = coll.GetType().GetElementType();
                    if(elType != null && elType != typeof(GraphObject))
                    {
                        var newArray = Array.CreateInstance(elType, graphs.Length);
                        Array.Copy(graphs, newArray, graphs.Length);
                        value = newArray;
                        break;
                    }
                    value = graphs;
                    break;
                // A string is not IEnumerable<object> because char is a value type, so strings
                // never reach this case.
                case IEnumerable<object> objs:
                    var graphElements = objs.OfType<GraphObject>();
                    // An empty or mixed sequence is left as it is; only one made entirely of
                    // GraphObjects is cloned into GraphObject[].
                    if (objs.Any() && graphElements.Count() == objs.Count())
                        value = graphElements.Select(item => item.Clone()).ToArray();
                    break;
            }
            return value;
        }

        void Copy(GraphObject target)
        {
            foreach(var item in Properties)
            {
                var value = CopyPropertyValue(item.Value);
                // preserveNulls is true so that entries holding null survive the copy.
                target.Set(item.Key, value, true);
            }
        }

        /// <summary>
        /// Rules are tried in order and the first that applies wins; null means no conversion
        /// worked.
        /// </summary>
        object ConvertType(object result, Type type)
        {
            if (result == null || type == null)
            {
                return result;
            }

            Type resultType = result.GetType();
            if (type.IsAssignableFrom(resultType))
                return result;

            // A nullable type is read as its underlying type.
            var valueType = Nullable.GetUnderlyingType(type) ?? type;

            if((type == typeof(DateTime) || type == typeof(DateTime?)) && resultType == typeof(DateTimeOffset))
            {
                var offset = (DateTimeOffset)result;
                return offset.UtcDateTime;
            }

            // A DateTime of Unspecified kind is taken as already UTC: 10:00 becomes 10:00 +00:00.
            if ((type == typeof(DateTimeOffset) || type == typeof(DateTimeOffset?)) && resultType == typeof(DateTime))
            {
                // A Local DateTime is first converted to UTC so that the zero offset applies.
                var dateTime = (DateTime)result;
                return new DateTimeOffset(dateTime.Kind == DateTimeKind.Local ? dateTime.ToUniversalTime() : dateTime, TimeSpan.Zero);
            }

            // Enum names or numeric strings parse; a string that does not parse falls through and
            // ends as null.
            if (result is string && valueType.IsEnum && Enum.TryParse(valueType, (string)result, out result))
            {
                return result;
            }

            if (result is GraphObject graphObj && type.IsSubclassOf(typeof(GraphObject)))
            {
                try 
                {
                    if(type.IsAbstract)
                    {
                        // ToDerivedType comes from the Extensions namespace; only a result
                        // assignable to the abstract type is returned.
                        var derived = graphObj.ToDerivedType(type) as GraphObject; // This might still be of type GraphObject because it can contain derived type attrib. or it might not even contain such attribute. In that case we return null.
                        if (derived != null && type.IsAssignableFrom(derived.GetType()))
                            return derived;
                        return null;
                    }

                    var obj = Activator.CreateInstance(type) as GraphObject;
                    if (obj is not null)
                        obj.Properties = graphObj.Properties;
                    return obj;
                } catch(Exception)
                {
                    return null;
                }
            }

            if(result is object[] && type == typeof(GraphObject[]))
            {
                // Elements that are not GraphObjects are dropped: [g1, "x", g2] gives [g1, g2].
                return (result as object[]).Where(item => item is GraphObject).Cast<GraphObject>().ToArray();
            }

            if (result is IConvertible)
            {
                try
                {
                    // Converts to the underlying type of a nullable: a long 42 requested as int?
                    // becomes int 42, which the caller's cast accepts.
                    return Convert.ChangeType(result, valueType);
                }
                catch { }
            }

            // The check only requires some constructor with a GraphObject parameter;
            // CreateInstance then binds by result's runtime type, so for GraphObject a JObject
            // value reaches the JObject constructor.
            if (type.GetConstructors()?.Where(c => c.GetParameters().Where(g => g.ParameterType == typeof(GraphObject)).Count() == 1).Any() == true)
            {
                try
                {
                    return Activator.CreateInstance(type, result);
                }
                catch { }
            }

            return null;
        }

        protected void CleanupDynamicProperties()
        {
            // Keys not matching a public instance property of the runtime type are removed,
            // ignoring case; Properties and the indexer's Item count as properties, and ToList
            // takes a snapshot before any key is removed.
            Properties.Keys.Except(GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Select(a => a.Name), StringComparer.InvariantCultureIgnoreCase).ToList().ForEach((a) => {
                Properties.Remove(a);
            });
        }
    }
}
