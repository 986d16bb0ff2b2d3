/*
 * Runs DataAnnotations validation on an object, either on its own or recursively through its
 * object graph. The recursive form validates an object, then each readable, non-indexed,
 * non-string reference-type property, handling enumerables element by element. A shared visited
 * set stops repeat visits. Nested failures are added to the caller's results with member names
 * prefixed by the property name, so Address.Street failing on an order's Address property is
 * reported as "Address.Street".
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;
using Cyverex.ServiceManager.Policy.Contracts;

namespace Cyverex.ServiceManager.Policy
{
    public class DataAnnotationsValidator : IDataAnnotationsValidator
    {
        public bool TryValidateObject(object obj, ICollection<ValidationResult> results, IDictionary<object, object> validationContextItems = null)
        {
            // Passing true as the last argument checks every validation attribute on the
            // properties, not only Required.
            return Validator.TryValidateObject(obj, new ValidationContext(obj, null, validationContextItems), results, true);
        }

        public bool TryValidateObjectRecursive<T>(T obj, List<ValidationResult> results, IDictionary<object, object> validationContextItems = null)
        {
            // Each public call starts with a fresh visited set, so separate calls never suppress
            // each other.
            return TryValidateObjectRecursive(obj, results, new HashSet<object>(), validationContextItems);
        }

        /// <summary>
        /// Returns the named property's value when it exists, is readable and the object is not a
        /// JToken; returns null when the getter throws; otherwise returns the initial value.
        /// </summary>
        private static object GetPropertyValue(object o, string propertyName)
        {
            object val = string.Empty;
            var prop = o.GetType().GetProperty(propertyName);

            if ((prop != null) && (!(o is Newtonsoft.Json.Linq.JToken)))
            {
                try
                {
                    if (prop.CanRead)
                    {
                        val = prop.GetValue(o, null);
                    }
                }
                catch
                {
                    // Get-only static property or indexed property
                    return null;
                }
            }
            return val;
        }

        private bool TryValidateObjectRecursive<T>(T obj, List<ValidationResult> results, ISet<object> validatedObjects, IDictionary<object, object> validationContextItems = null)
        {
            // short-circuit to avoid infinite loops on cyclic object graphs
            if (validatedObjects.Contains(obj))
            {
                return true;
            }

            validatedObjects.Add(obj);

            // Children are still walked after the object itself fails, so all errors are gathered
            // in one pass.
            var result = TryValidateObject(obj, results, validationContextItems);

            // Indexed properties are excluded because they cannot be read without index arguments.
            var properties = obj.GetType().GetProperties().Where(prop =>
                prop.CanRead && prop.GetIndexParameters().Length == 0).ToList();

            foreach (var property in properties)
            {
                // Strings are skipped, which also keeps them from being walked as a character
                // sequence.
                if (property.PropertyType == typeof(string) || property.PropertyType.IsValueType)
                {
                    continue;
                }

                var value = GetPropertyValue(obj, property.Name);

                if (value == null)
                {
                    continue;
                }

                // Each non-null element is validated on its own; its errors carry the collection
                // property's name as prefix but no element index.
                if (value is IEnumerable enumerable)
                {
                    foreach (var item in enumerable)
                    {
                        if (item == null)
                        {
                            continue;
                        }

                        // A separate list per element lets the prefix be applied before the errors
                        // are copied into the caller's results.
                        var itemResults = new List<ValidationResult>();
                        if (TryValidateObjectRecursive(item, itemResults, validatedObjects, validationContextItems))
                        {
                            continue;
                        }

                        result = false;
                        foreach (var validationResult in itemResults)
                        {
                            results.Add(new ValidationResult(validationResult.ErrorMessage, validationResult.MemberNames.Select(x => property.Name + "." + x)));
                        }
                    }

                    continue;
                }

                {
                    // A non-enumerable object is validated the same way, with its own result list
                    // for prefixing.
                    var nestedResults = new List<ValidationResult>();
                    if (TryValidateObjectRecursive(value, nestedResults, validatedObjects, validationContextItems))
                    {
                        continue;
                    }

                    result = false;
                    foreach (var validationResult in nestedResults)
                    {
                        results.Add(new ValidationResult(validationResult.ErrorMessage, validationResult.MemberNames.Select(x => property.Name + "." + x)));
                    }
                }
            }

            // False when the object or any newly reached descendant failed validation.
            return result;
        }
    }
}
