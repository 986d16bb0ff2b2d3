using Newtonsoft.Json;

using Cyverex.PolicyManagerUI;

using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;

/// <summary>
/// Base class for all Graph objects. This class is a wrapper for a
/// C# Dictionary that has typed accessor capabilities on top of
/// simple string operations. The Dictionary object is publicly accessible
/// which allows you to add or remove properties from this object at will.
///
/// https://developer.microsoft.com/en-us/graph/docs/api-reference/v1.0/resources/user
///
/// Simple strongly typed properties are used. Each derived
/// class can enumerate the properties and simply access the
/// Properties dictionary when referencing properties
///
/// You can subclass GraphObject and this default object will be used
/// to fill child properties.
/// </summary>
public class GraphObject
{
    // All object properties. Plain key/value pairs
    [NotMapped]
    [JsonExtensionData]
    public SortedDictionary<string, object> Properties { get; set; }

    /// <summary>
    /// Keys compare ordinally and case-insensitively, so "id" from JSON and "Id" from a typed
    /// member hit the same entry.
    /// </summary>
    public GraphObject()
    {
        // Most objects start with an empty Dictionary
        Properties = new System.Collections.Generic.SortedDictionary<string, object>(System.StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Copy constructor for creating sub-objects from an existing Intune object.
    /// This implementation copies the source Properties dictionary.
    /// </summary>
    /// <param name="source">Source object to retrieve Properties from</param>
    public GraphObject(GraphObject source)
    {
        // Shallow copy: nested GraphObjects and lists are shared with the source. Use Clone for a
        // detached snapshot.
        Properties = new System.Collections.Generic.SortedDictionary<string, object>(source.Properties, System.StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Constructor that can be used with object initialization
    /// </summary>
    /// <param name="props">Dictionary of key value pairs to initialize properties with</param>
    public GraphObject(IDictionary<string, object> props)
    {
        // A case-sensitive source holding both "id" and "Id" makes this constructor throw
        // ArgumentException, since they collide here.
        Properties = new System.Collections.Generic.SortedDictionary<string, object>(props, System.StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the value of a property or null if it isn't set.
    /// </summary>
    /// <param name="name"></param>
    /// <returns></returns>
    public object Get(string name)
    {
        // A missing key and a key stored as null both give null here; IsValueSet and IsNullValue
        // tell them apart.
        Properties.TryGetValue(name, out var result);
        return result;
    }

    /// <summary>
    /// Returns a typed value from the object. If an invalid type
    /// or invalid key is provided the default value is returned.
    /// </summary>
    /// <param name="name">Property to query</param>
    /// <param name="defaultValue">Optional default value to return if property value is null / or can't be acessed</param>
    /// <returns></returns>
    public T Get<T>(string name, T defaultValue = default)
    {
        Properties.TryGetValue(name, out var result);

        if (result == null)
            return defaultValue;

        var val = ConvertType(result, typeof(T));

        if (val == null)
            return defaultValue;

        return (T)val;
    }

    /// <summary>
    /// Returns a dynamic object of the specified type.
    /// </summary>
    /// <param name="name">name of the property to retrieve</param>
    /// <param name="type">
    /// Any valid type, Subclass of 'GraphObject' for object result ex. typeof(GraphObject) or typeof(string) or typeof(int)
    /// 'object' to return original value type and not convert
    /// </param>
    /// <returns></returns>
    public object Get(string name, Type type)
    {
        // A missing key gives null, not a default, whatever the requested type.
        if (!Properties.TryGetValue(name, out var result))
            return null;

        if (result == null)
            return result;

        return ConvertType(result, type);
    }

    /// <summary>
    /// Checks for any given set of properties and
    /// returns the value of the first one that's set
    /// </summary>
    /// <param name="names">name of properties</param>
    /// <returns></returns>
    public T GetAny<T>(params string[] names)
    {
        // The first key present wins even if its value is a preserved null or fails conversion;
        // later names are then not tried.
        foreach (var key in names)
        {
            if (IsValueSet(key))
                return Get<T>(key);
        }

        return default(T);
    }

    /// <summary>
    /// Determines if a given property is a nested type which can be Graph or
    /// an IEnumerable of Graph objects.
    /// </summary>
    /// <param name="name">name of the property to check.</param>
    /// <returns></returns>
    public bool IsNestedGraph(string name)
    {
        // An empty IEnumerable<object> counts as nested here because All is true on no items. A
        // string is IEnumerable<char>, not IEnumerable<object>, so it is never treated as a
        // collection.
        if (!(Get(name) is GraphObject graph) && !(Get(name) is IEnumerable<GraphObject>))
        {
            if (!(Get(name) is IEnumerable<object> graphColl))
                return false;

            return graphColl.All(gf => gf is GraphObject);
        }
        return true;
    }

    /// <summary>
    /// Returns a list of Graph Objects if the item at the property is a Graph object (single item add)
    /// a simple Graph type list or an IEnumerable list of GraphObjects of exactly the same type only.
    /// null otherwise.
    /// </summary>
    /// <param name="name">name of the property to check.</param>
    /// <returns></returns>
    public IEnumerable<GraphObject> GetAsGraphCollection(string name)
    {
        var val = Get(name);

        if (val is IEnumerable<GraphObject> l1)
            return l1;

        if (val is GraphObject o1)
            return new GraphObject[] { o1 };

        if (val is IEnumerable<object> l2)
        {
            var colOfGraphObjs = l2.OfType<GraphObject>();

            // Empty or mixed lists give null, e.g. [graphObj, "x"] yields null rather than one
            // item.
            if (l2.Any() && colOfGraphObjs.Count() == l2.Count())
                return colOfGraphObjs.ToArray();
        }

        return null;
    }

    public bool IsEmpty()
    {
        // Keys kept with null values count, so an object holding only preserved nulls is not
        // empty.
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

    /// <summary>
    /// Determines if a property has been set
    /// </summary>
    /// <param name="name">name of the property to check.</param>
    /// <returns></returns>
    public bool IsValueSet(string name)
    {
        // True also for keys kept with a null value through preserveNulls.
        return Properties.ContainsKey(name);
    }

    /// <summary>
    /// Determines if a property has been set and assigned with null
    /// </summary>
    /// <param name="name">name of the property to check.</param>
    /// <returns></returns>
    public bool IsNullValue(string name)
    {
        if (Properties.TryGetValue(name, out var val))
        {
            return val == null;
        }

        return false;
    }

    /// <summary>
    /// Determines if a property has been set and is not null
    /// </summary>
    /// <param name="name">name of the property to check.</param>
    /// <returns></returns>
    public bool IsNotNullValue(string name)
    {
        if (Properties.TryGetValue(name, out var val))
        {
            return val != null;
        }

        return false;
    }

    /// <summary>
    /// Added a property to the object's data collection
    /// </summary>
    /// <param name="name">Name of the property to add</param>
    /// <param name="value">Value to assign to the property </param>
    /// <param name="preserveNulls">Determines whether null (empty) properties are preserved on the object amnd returned when queried</param>
    public void Set(string name, object value, bool preserveNulls = false)
    {
        // don't assign nulls - remove the key
        if (value == null && !preserveNulls)
        {
            // Without preserveNulls, a null leaves no key behind, so IsValueSet reports false
            // afterwards.
            Remove(name);

            return;
        }

        // Assume it's a simple value - we don't bother to check nested paths
        Properties[name] = value;
    }

    /// <summary>
    /// Removes a property reference by name
    /// </summary>
    /// <param name="name">Property name</param>
    public void Remove(string name)
    {
        Properties.Remove(name);
    }

    /// <summary>
    /// Merges properties from the passed in object into this object.
    /// Null values remove the property.
    /// </summary>
    /// <param name="graph">GraphObject to merge properties from.</param>
    public void Merge(GraphObject graph)
    {
        foreach (var item in graph.Properties)
        {
            // Set is called without preserveNulls, so a null in the source deletes the key here.
            // Values are assigned by reference, not cloned.
            Set(item.Key, item.Value);
        }
    }

    /// <summary>
    /// Retrieves a list of property names from the object
    /// </summary>
    /// <returns>list of string property names</returns>
    public IList<string> GetPropertyNames()
    {
        // Returns a copy of the key list; later changes to Properties are not reflected.
        return Properties.Keys.ToList();
    }

    /// <summary>
    /// Takes a snapshot of the current object's properties and creates a
    /// new detached Graph Object instance.
    /// </summary>
    /// <returns></returns>
    public GraphObject Clone()
    {
        // Always a base GraphObject, even when cloning a subclass; nested objects come back as
        // base GraphObject too.
        var graph = new GraphObject();

        // Clone all properties and clone Graph objects (or collections of them)
        foreach (var prop in Properties)
        {
            var value = prop.Value;


            // Only GraphObjects and lists made entirely of them are deep-copied. Other values,
            // including mixed or empty lists, keep the same reference.
            if (value is GraphObject ge)
                // GraphObject value
                value = ge.Clone();
            else if (value is IEnumerable<GraphObject> en1)
            {
                // A typed GraphObject collection
                // LINQ to convert into an actual collection
                value = en1.Select(item => item.Clone()).ToArray();
            }
            else if (value is IEnumerable<object> en2)
            {
                var colOfGraphObjs = en2.OfType<GraphObject>();
                
                // ensure list is not empty and all items are GraphObjects
                if (en2.Any() && colOfGraphObjs.Count() == en2.Count())
                    // convert this collection
                    value = colOfGraphObjs.Select(item => item.Clone()).ToArray();
            }

            // Assign cloned value back to GraphObject.
            // Preserve Nulls as we're taking a snapshot
            graph.Set(prop.Key, value, true);
        }

        return graph;
    }

    public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
    {
        // A public GetEnumerator lets foreach run over a GraphObject even though the class does
        // not implement IEnumerable.
        return Properties.GetEnumerator() as IEnumerator<KeyValuePair<string, object>>;
    }

    /// <summary>
    /// The key is the calling member's name, e.g. a DisplayName property reads "DisplayName",
    /// matched case-insensitively to "displayName".
    /// </summary>
    protected T GetMember<T>([CallerMemberName] string name = null)
    {
        return Get<T>(name);
    }

    protected void SetMember(object value, [CallerMemberName] string name = null)
    {
        Set(name, value);
    }

    /// <summary>
    /// Override that retrieves the name, type and id properties or returns the base object output which is typically the object type.
    /// </summary>
    /// <returns></returns>
    public override string ToString()
    {
        // Only keys that are set appear, in this fixed order, e.g. "ObjectName: Foo Id: 5". A
        // preserved null prints as "Id: ".
        var str = String.Join(" ", new string[4] { 
            "ObjectName", 
            "ObjectType",
            "OriginalId",
            "Id" }.Where(item => IsValueSet(item)).Select(item => item + ": " + Get(item)));
        return str.Any() ? str : base.ToString();
    }

    #region Static Classes

    ///<summary>
    ///Attempts to parse an enum value. Enums can be integer-based or names.
    ///</summary>
    ///<param name = "enumType">the enum type to parse into</param>
    ///<param name = "inValue">Any object - int or string usually - to be parsed into the enum</param>
    ///<param name = "retValue">The parsed enum value</param>
    ///<returns>true or false depending on whether parsing succeds.</returns>
    internal static bool TryParseEnum(Type enumType, object inValue, out object retValue)
    {
        // Enum.IsDefined requires the value's type to match the underlying type, so int-backed
        // enums get the value narrowed to int first.
        bool useInt = Enum.GetUnderlyingType(enumType) == typeof(int);

        // Try to match by value first

        // Most often we are parsing numbers
        if (inValue is int || inValue is long)
        {
            var lValue = Convert.ToInt64(inValue, CultureInfo.InvariantCulture);

            if (useInt)
            {
                // A long outside the int range can never match an int-backed enum and falls
                // through to false.
                if (lValue >= int.MinValue && lValue <= int.MaxValue)
                {
                    var iValue = Convert.ToInt32(lValue, CultureInfo.InvariantCulture);

                    // Combined flag values with no single defined member, e.g. 3 when only 1 and 2
                    // exist, are rejected.
                    if (Enum.IsDefined(enumType, iValue))
                    {
                        retValue = Enum.ToObject(enumType, iValue);

                        return true;
                    }
                }
            }
            else if (Enum.IsDefined(enumType, lValue))
            {
                retValue = Enum.ToObject(enumType, lValue);

                return true;
            }
        }
        else
        {
            var strValue = inValue is string ? (string)inValue : inValue.ToString();

            // Numeric strings go through the number path; the recursive call ends because an int
            // or long takes the first branch.
            if (int.TryParse(strValue, out int iValue))
            {
                return TryParseEnum(enumType, iValue, out retValue);
            }

            if (long.TryParse(strValue, out long lValue))
            {
                return TryParseEnum(enumType, lValue, out retValue);
            }

            var enumNames = Enum.GetNames(enumType);

            // Next match by name
            foreach (var enumName in enumNames)
            {
                // Names match case-insensitively, e.g. "enabled" finds Enabled. A comma-separated
                // list such as "A, B" matches no single name and fails.
                if (enumName.Equals(strValue, StringComparison.OrdinalIgnoreCase))
                {
                    retValue = Enum.Parse(enumType, strValue, ignoreCase: true);
                    return true;
                }
            }
        }

        retValue = null;
        return false;
    }
    #endregion

    #region Private Implementation

    /// <summary>
    /// Internal conversion routine that executed based on the type
    /// it's trying to convert to.
    /// </summary>
    /// <param name="result"></param>
    /// <param name="type"></param>
    /// <returns></returns>
    private object ConvertType(object result, Type type)
    {
        // Direct assignment
        if (type.IsAssignableFrom(result.GetType()))
            return result;

        // convert difficult types from Intune Library
        if (type == typeof(DateTime))
        {
            if (result.GetType() == typeof(DateTimeOffset))
            {
                // The offset is dropped by converting to UTC: 10:00+02:00 becomes 08:00 with Kind
                // Utc.
                return ((DateTimeOffset)result).UtcDateTime;
            }
        }

        // hack to allow for Enum matches
        if (type.IsEnum && (result is String || result is IConvertible) && TryParseEnum(type, result, out result))
            return result;

        // GraphObject types - we can assign to the Graph value to a custom object if it's a subclass off GraphObject
        // This provides an upcast from GraphObject -> child classs
        if (result is GraphObject && type.IsSubclassOf(typeof(GraphObject)))
        {
            // The typed instance shares the same Properties dictionary as the source, so writes
            // through it change the original object. The target type needs a public parameterless
            // constructor for Activator.CreateInstance.
            dynamic child = Activator.CreateInstance(type);
            child.Properties = (result as GraphObject).Properties;

            // set result from correct typed object
            return child;
        }

        // Other IConvertibles like int, float, DateTimeOffset etc. 
        if (result is IConvertible)
        {
            try
            {
                // Conversion failures are logged and fall through to null, so Get<T> yields its
                // default instead of throwing.
                return Convert.ChangeType(result, Nullable.GetUnderlyingType(type) ?? type);
            }
            catch (Exception e)
            {
                PM.GetLog().Error(string.Format("Failed to convert {0} to {1}: {2}", result.GetType(), type, e.Message));
            }
        }

        return null;
    }
    #endregion
}
