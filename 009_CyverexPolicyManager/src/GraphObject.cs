using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;

/// <summary>
/// Base class for all Graph types
/// </summary>
/// 
public class GraphObject
{
    /// <summary>
    /// New bags compare keys ordinal-ignore-case, so "Id" and "id" address the same property and
    /// enumeration is sorted by name.
    /// </summary>
    public GraphObject()
    {
        Properties = new SortedDictionary<string, object>(StringComparer.OrdinalIgnoreCase);
    }

    public GraphObject(GraphObject source)
    {
        // Copies the source's entries into a new dictionary, so later adds or removes on either
        // object do not affect the other; nested values are still shared.
        Properties = new SortedDictionary<string, object>(source.Properties, StringComparer.OrdinalIgnoreCase);
    }

    public GraphObject(IDictionary<string, object> props)
    {
        // Throws if props contains two keys that differ only by case, because the new comparer
        // treats them as duplicates.
        Properties = new SortedDictionary<string, object>(props, StringComparer.OrdinalIgnoreCase);
    }


    /// <summary>
    /// The Properties collection used to store any unmapped properties that
    /// any result value returns.
    /// </summary>
    [NotMapped]
    [JsonExtensionData()]
    public SortedDictionary<string, object> Properties { get; set; }

    #region Getters


    /// <summary>
    /// Returns a property
    /// </summary>
    /// <param name="name">The name of the property</param>
    /// <returns></returns>
    public object Get(string name)
    {
        object result;
        Properties.TryGetValue(name, out result);
        return result;
    }

    /// <summary>
    /// Returns a property value cast to a specific type. 
    /// </summary>    
    /// <param name="name">The name of the property</param>
    /// <param name="defaultValue">Value returned when the property is missing or cannot be converted.</param>
    public T Get<T>(string name, T defaultValue = default(T))
    {
        object result;
        // A missing key and a stored null both give defaultValue, so callers cannot tell them
        // apart here; use IsNullValue for that.
        if (!Properties.TryGetValue(name, out result) || result == null)
            return defaultValue;

        var val = ConvertType(result, typeof(T));
        // A failed conversion returns null and also falls back to defaultValue instead of
        // throwing.
        if (val == null)
            return defaultValue;

        return (T)val;
    }

    /// <summary>
    /// Returns a property value cast to a specific type. 
    /// </summary>    
    /// <param name="name">The name of the property</param>
    /// <param name="type">The type to convert the value to.</param>
    public object Get(string name, Type type)
    {
        object result;
        if (!Properties.TryGetValue(name, out result) || result == null)
            return null;

        return ConvertType(result, type);
    }



    /// <summary>
    /// Returns the value of the first supplied property name that is set.
    /// 
    /// For polymorphic types that may or may not return the same property. For example Management Group PolicyId in v1 vs v2
    /// </summary>    
    /// <param name="names">Property names to check in order.</param>
    public T GetAny<T>(params string[] names)
    {
        foreach (var name in names)
        {
            // Takes the first name that exists even if its value is null, so a stored null stops
            // the search and yields default(T).
            if (IsValueSet(name))
                return Get<T>(name);
        }

        return default(T);
    }

    public bool IsNestedGraph(string name)
    {
        object result = Get(name);

        // Arrays of GraphObject match here directly because arrays are covariant.
        if (result is GraphObject || result is IEnumerable<GraphObject>)
            return true;

        var ar = result as IEnumerable<object>;
        if (result is IEnumerable<object>)
        {
            // An empty object sequence passes All and counts as nested, unlike
            // GetAsGraphCollection, which returns null for an empty sequence.
            return ar.All(item => item is GraphObject);
        }

        return false;
    }

    public IEnumerable<GraphObject> GetAsGraphCollection(string name)
    {
        object result = Get(name);
        if (result is IEnumerable<GraphObject>)
            return result as IEnumerable<GraphObject>;

        if (result is GraphObject)
            return new GraphObject[] { result as GraphObject };

        var ar = result as IEnumerable<object>;
        if (result is IEnumerable<object>)
        {
            // OfType drops non-graph items, so the count check below rejects mixed sequences
            // instead of returning a partial list.
            var gr = ar.OfType<GraphObject>();

            if (ar.Any() && gr.Count() == ar.Count())
                return gr.ToArray();
        }

        return null;
    }

    public bool IsEmpty()
    {
        return !Properties.Any();
    }

    public int Count()
    {
        return Properties.Count();
    }

    public void Clear()
    {
        Properties.Clear();
    }
    #endregion

    #region Setters
    /// <summary>
    /// Returns if a propery is explicitly set/null."/> 
    /// </summary>    
    /// <param name="name">The name of the property</param>
    public bool IsValueSet(string name)
    {
        return Properties.ContainsKey(name);
    }

    /// <summary>
    /// Returns if a propery is explicitly set to null. Returns 
    /// false if the property is not set/found.
    /// </summary>    
    /// <param name="name">The name of the property</param>
    public bool IsNullValue(string name)
    {
        object result;
        if (!Properties.TryGetValue(name, out result))
        {
            return false;
        }

        return result == null;
    }

    /// <summary>
    /// Returns if a propery is set to a non-null value. Returns 
    /// false if the property is not set/found.
    /// </summary>    
    /// <param name="name">The name of the property</param>
    public bool IsNotNullValue(string name)
    {
        object result;
        if (!Properties.TryGetValue(name, out result))
        {
            return false;
        }

        return result != null;
    }

    /// <summary>
    /// Sets a property
    /// </summary>
    /// <param name="name">The name of the property</param>
    /// <param name="value">The value; null removes the property unless preserveNulls is set.</param>
    /// <param name="preserveNulls">Keeps null values in the collection.</param>
    public void Set(string name, object value, bool preserveNulls = false)
    {

        // Unless preserveNulls is set, writing null removes the key, so IsValueSet turns false
        // afterwards.
        if (value == null && !preserveNulls)
            Remove(name);
        else
            Properties[name] = value;
    }
    #endregion

    #region Class member implementation

    /// <summary>
    /// Removes value from the Properties Collection
    /// </summary>
    /// <param name="name">Name of the value</param>
    public void Remove(string name)
    {
        Properties.Remove(name);
    }


    /// <summary>
    /// Merge a graph object into this one
    /// </summary>
    /// <param name="graph">GraphObject to merge in</param>
    public void Merge(GraphObject graph)
    {
        foreach (var prop in graph.Properties)
        {
            // Merge goes through Set without preserveNulls, so a null in the incoming graph
            // deletes the matching property here rather than copying the null.
            Set(prop.Key, prop.Value);
        }
    }

    /// <summary>
    /// Returns a list of property names for this object. For dynamic objects
    /// this list might not be complete.
    /// </summary>
    /// <returns></returns>
    public IList<string> GetPropertyNames()
    {
        return Properties.Keys.ToList();
    }
    #endregion

    public GraphObject Clone()
    {
        var instance = new GraphObject();

        foreach (var prop in Properties)
        {
            var val = prop.Value;
            if (val is GraphObject)
            {
                // Nested graphs are cloned recursively; values that are not graphs, such as lists
                // of strings, stay shared with the original.
                val = (val as GraphObject).Clone();
            }
            else if (val is IEnumerable<GraphObject>)
            {
                val = (val as IEnumerable<GraphObject>).Select(item => item.Clone()).ToArray();
            }
            else if (val is IEnumerable<object>)
            {
                var ar = val as IEnumerable<object>;
                var gr = ar.OfType<GraphObject>();
                if (ar.Any() && gr.Count() == ar.Count())
                {
                    // Only sequences made entirely of GraphObject are deep-copied; empty or mixed
                    // sequences are kept as the same instance.
                    val = gr.Select(item => item.Clone()).ToArray();
                }
            }

            // preserveNulls keeps explicit nulls, so the clone reports the same IsValueSet and
            // IsNullValue results as the source.
            instance.Set(prop.Key, val, true);
        }

        return instance;
    }
    /// <summary>
    /// Returns an enumerator over the stored properties.
    /// </summary>
    /// <returns></returns>
    public System.Collections.Generic.IEnumerator<KeyValuePair<string, object>> GetEnumerator()
    {
        return Properties.GetEnumerator();
    }

    protected T GetMember<T>([CallerMemberName] string name = null)
    {
        // CallerMemberName makes a property getter read the bag entry named after that property.
        return Get<T>(name);
    }

    protected void SetMember(object value, [CallerMemberName] string name = null)
    {
        Set(name, value);
    }

    /// <summary>
    /// Overriden to return the key fields.
    /// </summary>
    /// <returns></returns>
    public override string ToString()
    {
        var keys = new string[] { "ObjectName", "ObjectType", "OriginalId", "Id" };
        var retValue = string.Join(" ", keys.Where(item => IsValueSet(item)).Select(item => item + ": " + Convert.ToString(Get(item), CultureInfo.CurrentCulture)));
        // If none of the key fields is set the joined string is empty, and the default type name
        // is returned instead.
        if (retValue.Any())
            return retValue;

        return base.ToString();
    }

    #region Internal Methods

    internal static bool TryParseEnum(Type enumType, object inValue, out object retValue)
    {
        // Only enums backed by int get a range check before the int lookup; every other underlying
        // type is looked up with the long value.
        var isInt = Enum.GetUnderlyingType(enumType) == typeof(int);
        if (inValue is int || inValue is long)
        {
            var val = Convert.ToInt64(inValue, CultureInfo.InvariantCulture);
            if (isInt)
            {
                // Values outside the int range fail, for example 3000000000 for an int-backed
                // enum, instead of overflowing in Convert.ToInt32.
                if (val >= int.MinValue && val <= int.MaxValue)
                {
                    int intVal = Convert.ToInt32(val, CultureInfo.InvariantCulture);
                    // IsDefined accepts only declared values, so combined flag values such as 3
                    // are rejected even when 1 and 2 are declared.
                    if (Enum.IsDefined(enumType, intVal))
                    {
                        retValue = Enum.ToObject(enumType, intVal);
                        return true;
                    }
                }
            }
            else
            {
                if (Enum.IsDefined(enumType, val))
                {
                    retValue = Enum.ToObject(enumType, val);
                    return true;
                }
            }
        }
        else
        {
            // A null inValue throws here; ConvertType only passes non-null values.
            var value = inValue is string ? (string)inValue : inValue.ToString();

            int intResult;
            // Numeric text such as "2" is parsed as a number first and never matched against
            // member names.
            if (int.TryParse(value, out intResult))
                return TryParseEnum(enumType, intResult, out retValue);

            long longResult;
            // Text that fits long but not int, such as "5000000000", still gets the long lookup.
            if (long.TryParse(value, out longResult))
                return TryParseEnum(enumType, longResult, out retValue);

            foreach (var name in Enum.GetNames(enumType))
            {
                if (name.Equals(value, StringComparison.OrdinalIgnoreCase))
                {
                    // Names are matched without regard to case.
                    retValue = Enum.Parse(enumType, value, true);
                    return true;
                }
            }
        }

        retValue = null;
        return false;
    }

    /// <summary>
    /// Tries to convert a Json value to a specific CLR type value.
    /// </summary>
    /// <param name="result"></param>
    /// <param name="type"></param>
    /// <returns></returns>
    private object ConvertType(object result, Type type)
    {
        type = Nullable.GetUnderlyingType(type) ?? type;

        if (type.IsAssignableFrom(result.GetType()))
            return result;

        // A DateTimeOffset read into a DateTime is normalised to UTC rather than keeping its local
        // clock time.
        if (type == typeof(DateTime) && result.GetType() == typeof(DateTimeOffset))
            return ((DateTimeOffset)result).UtcDateTime;

        if ((result is string || result is long || result is int) && type.IsEnum)
            if (TryParseEnum(type, result, out result))
                return result;

        if (result is GraphObject && type.IsSubclassOf(typeof(GraphObject)))
        {
            var instance = Activator.CreateInstance(type) as GraphObject;
            // The new typed instance shares the source's dictionary, so changes through either
            // object show up in both.
            instance.Properties = (result as GraphObject).Properties;
            return instance;
        }

        if (result is IConvertible)
        {
            try
            {
                // ChangeType uses the current culture, so parsing numeric or date strings depends
                // on the machine settings.
                return Convert.ChangeType(result, type);
            }
            catch (Exception exception)
            {
                // A conversion failure is logged and gives null, which Get<T> turns into its
                // default value.
                Cyverex.PolicyManager.PolicyManagerWindowsService.GetLog().Error($"Failed to convert {result.GetType()} to {type}: {exception.Message}");
            }
        }

        return null;
    }


    #endregion
}
