/*
 * Wraps a PSObject and reads its values, whether the wrapped object is a Hashtable read by key or
 * an object with properties. Values read out are turned into plain .NET values: wrapped lists
 * become typed arrays, nested objects become ShellObjects and switches become bools. FromGraph
 * turns a GraphObject tree into nested PSObjects with note properties. ToGraph and
 * ToGraphObjectCompatibleValue go the other way, recursing through nested shell objects and
 * arrays.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

using Cyverex.ServiceManager.PowerShell.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;

using log4net;

namespace Cyverex.ServiceManager.PowerShell
{
    public class ShellObject : IShellObject
    {
        private readonly PSObject innerObject;

        internal ShellObject(PSObject shellObject)
        {
            innerObject = shellObject;
        }

        public static IShellObject FromObject(object obj)
        {
            // Any input that is not a PSObject, null included, gives null instead of a wrapper.
            return (obj as PSObject) is PSObject e ? new ShellObject(e) : null;
        }

        public static ShellObject FromGraph(GraphObject obj)
        {
            return new ShellObject(FromGraphInternal(obj));
        }

        /// <summary>
        /// The copy is recursive: a nested GraphObject becomes a nested PSObject, a sequence of
        /// GraphObjects becomes a PSObject array, and any other value is stored unchanged.
        /// </summary>
        private static PSObject FromGraphInternal(GraphObject obj)
        {
            var result = new PSObject();
            foreach (var propName in obj.GetPropertyNames())
            {
                var innerGraphObj = obj.Properties[propName] as GraphObject;
                if (innerGraphObj != null)
                {
                    result.Members.Add(new PSNoteProperty(propName, FromGraphInternal(innerGraphObj)));
                    continue;
                }
                if (obj.Properties[propName] is IEnumerable<GraphObject> innerGraphObjSeq)
                {
                    result.Members.Add(new PSNoteProperty(propName, innerGraphObjSeq.Select(x => FromGraphInternal(x)).ToArray()));
                    continue;
                }
                result.Members.Add(new PSNoteProperty(propName, obj.Properties[propName]));
            }
            return result;
        }

        public object BaseObject => innerObject?.BaseObject;
        public object PSObject => innerObject;
        /// <summary>
        /// There is no conversion, only an assignability check, so a stored int read as long
        /// returns defaultValue; a missing or null value also returns defaultValue.
        /// </summary>
        public T GetValue<T>(string propName, T defaultValue = default)
        {
            var propValue = GetValue(propName);
            if (propValue == null)
                return defaultValue;
            var propType = propValue.GetType();
            if (typeof(T).IsAssignableFrom(propType))
                return (T)propValue;
            return defaultValue;
        }

        public object GetValue(string propName)
        {
            // A Hashtable base is read by key. Otherwise the PowerShell property is read, and a
            // missing property gives null.
            var value = innerObject.BaseObject is Hashtable ? (innerObject.BaseObject as Hashtable)[propName] : innerObject.Properties[propName]?.Value;
            if (value is PSObject valPSObject)
            {
                // A wrapped list becomes a typed array whose element type comes from the first
                // item. For example, [1, 2] gives int[]. Mixed items whose types do not fit the
                // first one give object[]. An empty list returns null.
                if (valPSObject.BaseObject is IList valList)
                {
                    if (valList.Count > 0)
                    {
                        var elementType = valList[0].GetType();
                        if (valList.Cast<object>().Any(x => x != null && !elementType.IsInstanceOfType(x)))
                            elementType = typeof(object);
                        var result = Array.CreateInstance(elementType, valList.Count);
                        for (int i = 0; i < result.Length; i++)
                        {
                            result.SetValue(valList[i], i);
                        }
                        return result;
                    }
                    return null;
                }
                // A non-list PSObject is wrapped, so callers never receive a raw PSObject from
                // this method.
                return new ShellObject(valPSObject);
            }
            if (value is SwitchParameter switchParameter)
            {
                // Switch parameters are turned into plain bools.
                return switchParameter.ToBool();
            }
            return value;
        }

        public IShellObject GetShellObject(string propName)
        {
            // GetValue returns a wrapped PSObject as a ShellObject, never as a PSObject, so the
            // value is returned as it is when it is one.
            return GetValue(propName) as IShellObject;
        }

        public IEnumerable<string> GetPropNames()
        {
            if (innerObject.BaseObject is Hashtable)
            {
                // Hashtable keys that are not strings are dropped.
                return (innerObject.BaseObject as Hashtable).Keys.OfType<string>().ToArray();
            }
            return innerObject.Properties.Select((item) => item.Name).ToArray();
        }

        public override string ToString()
        {
            return innerObject.ToString();
        }

        public GraphObject ToGraph()
        {
            // When the wrapped object already is a graph, that same instance is returned and
            // nothing is copied.
            if (BaseObject is GraphObject propsObj)
                return propsObj;
            if (BaseObject is PSGraphObject psGraphObj)
                return psGraphObj.BaseObject;
            // Otherwise a new graph is built one property at a time, and each value goes through
            // ToGraphObjectCompatibleValue.
            var graphObj = new GraphObject();
            foreach (var propName in GetPropNames())
            {
                var value = GetValue(propName);
                value = ToGraphObjectCompatibleValue(value);
                graphObj.Set(propName, value);
            }
            return graphObj;
        }

        public static object ToGraphObjectCompatibleValue(object value)
        {
            if (value == null)
                return null;
            var type = value.GetType();
            if (IsSimpleType(type))
                return value;
            if (value is IEnumerable enumerable)
            {
                // For an enumerable that is not an array, GetElementType gives null, and
                // IsSimpleType counts null as simple, so such a value is returned unchanged here.
                // Arrays of primitives, strings or Guids are returned unchanged as well.
                var elementType = type.GetElementType();
                if (IsSimpleType(elementType))
                    return value;
            }
            if (value is PSGraphObject psGraphObj)
            {
                return psGraphObj.BaseObject;
            }
            if (value is IShellObject iObj)
            {
                return ToGraphValue(iObj);
            }
            if (value is PSObject psObj)
            {
                return ToGraphValue(FromObject(psObj));
            }

            // Only arrays of non-simple elements reach this point, such as object[]. Each element
            // is converted recursively.
            if (value is IEnumerable seq)
            {
                var arr = seq.Cast<object>()
                    .Select(ToGraphObjectCompatibleValue)
                    .ToArray();
                // If the first converted element is a graph, or the array is empty, the result
                // becomes a GraphObject[]. Any element that is not a GraphObject becomes null.
                if(arr.Length == 0 || arr[0] is GraphObject)
                {
                    arr = Array.ConvertAll(arr, (x) => x as GraphObject);
                }
                return arr;
            }
            return value;
        }

        private static bool IsSimpleType(Type type)
        {
            return type == null || type.IsPrimitive || type == typeof(string) || type == typeof(Guid);
        }

        private static object ToGraphValue(IShellObject obj)
        {
            // A null BaseObject counts as simple here, so null is returned.
            if (IsSimpleType(obj.BaseObject?.GetType()))
                return obj.BaseObject;
            if (obj.BaseObject is PSGraphObject psGraphObj)
                return psGraphObj.BaseObject;
            if (obj.BaseObject is GraphObject graphObj)
                return graphObj;
            graphObj = obj.ToGraph();
            // When the built graph has no properties, the object's text is returned instead, as
            // long as that text is not empty.
            if (graphObj?.IsEmpty() == true)
            {
                var s = obj.ToString();
                if (!String.IsNullOrEmpty(s))
                    return s;
            }
            return graphObj;
        }
    }
}
