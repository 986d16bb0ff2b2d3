/*
 * Adds members to ExpandoObject instances through their dictionary view, and copies one by
 * re-adding each member into a new instance.
 */
using System.Collections.Generic;
using System.Dynamic;

namespace Cyverex.ServiceManager.Reporting.Extensions
{
    public static class DynamicExtension
    {
        /// <summary>
        /// Returns false for a null expando or an existing name; existing members are kept.
        /// </summary>
        public static bool SetValue(this ExpandoObject expando, string name, object value)
        {
            if (expando == null)
            {
                return false;
            }
            return ((IDictionary<string, object>)expando).TryAdd(name, value);
        }
        public static ExpandoObject Clone(this ExpandoObject expando)
        {
            var clone = new ExpandoObject();
            // Source keys are unique, so each add succeeds; values are shared, not copied.
            foreach (var curr in expando)
            {
                SetValue(clone, curr.Key, curr.Value);
            }
            return clone;
        }
    }
}
