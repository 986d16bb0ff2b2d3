/*
 * Turns a named property of a PowerShell object into display text. TryGetValueFromObject tries
 * several lookups in a fixed order and passes the first non-null value it finds to
 * GetPreviewStringAdvanced, which flattens collections into comma-joined text. A missing property,
 * a null value or an exception gives an empty string, not null or a throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyverex.PolicyManager.Common;
using System.Management.Automation;
using System.Reflection;
using System.ServiceModel;
using NLog;
using System.Collections;

namespace Cyverex.PolicyManager
{
    internal partial class RuleManager : IDisposable
    {

        /// <summary>
        /// Null gives an empty string, so callers can concatenate the result directly.
        /// </summary>
        public static string GetPreviewStringAdvanced(object val)
        {
            if (val == null)
            {
                return string.Empty;
            }

            // Check if the value is a collection but not a string.
            if (val is System.Collections.IEnumerable && !(val is string))
            {
                var collection = ((System.Collections.IEnumerable)val).Cast<object>();
                // Each element goes through its own ToString, with no spaces added; for example an
                // int array {1, 2, 3} gives "1,2,3".
                return string.Join(",", collection.Select(t => t.ToString()).ToArray());
            }
            else
            {
                return val.ToString();
            }
        }

        /// <summary>
        /// Lookups run in this order: a public property on the wrapped object, Hashtable keys,
        /// PSCustomObject note properties, the PSObject wrapper's own getters, then note or adapted
        /// properties. A Hashtable or PSCustomObject that has no match returns empty at once and
        /// skips the later steps.
        /// </summary>
        public static string TryGetValueFromObject(PSObject obj, string propertyName)
        {
            if (obj == null || obj.BaseObject == null)
            {
                return string.Empty;
            }

            try
            {

                // Try accessing using public properties via reflection first.
                try
                {
                    Type t = obj.BaseObject.GetType();
                    if (t != null)
                    {
                        // GetProperty with only a name matches case-sensitively, while every later
                        // step ignores case. Any exception from it, such as an ambiguous match, is
                        // swallowed, and the search moves on to the next step.
                        PropertyInfo pi = t.GetProperty(propertyName);
                        if (pi != null)
                        {
                            object value = pi.GetValue(obj.BaseObject, null);
                            if (value != null)
                            {
                                return GetPreviewStringAdvanced(value);
                            }
                        }
                    }
                }
                catch
                {

                }

                // Handle Hashtable
                if (obj.BaseObject is Hashtable)
                {
                    var hashtable = (Hashtable)obj.BaseObject;
                    foreach (DictionaryEntry entry in hashtable)
                    {
                        // Keys are compared by their ToString text. An entry whose value is null
                        // is skipped, so a later key with the same text can still match.
                        if (string.Compare(entry.Key.ToString(), propertyName, StringComparison.OrdinalIgnoreCase) == 0 && entry.Value != null)
                        {
                            return GetPreviewStringAdvanced(entry.Value);
                        }
                    }
                    return string.Empty;
                }

                // Handle PSCustomObject through its note properties.
                if (obj.BaseObject is PSCustomObject)
                {
                    foreach (PSPropertyInfo psInfo in obj.Properties)
                    {
                        if (psInfo is PSNoteProperty && string.Compare(psInfo.Name, propertyName, StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            if (psInfo.Value != null)
                            {
                                return GetPreviewStringAdvanced(psInfo.Value);
                            }
                        }
                    }
                    return string.Empty;
                }

                // Fall back to the public properties of the wrapper itself.
                foreach (PropertyInfo pi in obj.GetType().GetProperties().Where(pi => pi.GetGetMethod() != null))
                {
                    try
                    {
                        if (string.Compare(pi.Name, propertyName, StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            object value = pi.GetGetMethod().Invoke(obj, null);
                            if (value != null)
                            {
                                return GetPreviewStringAdvanced(value);
                            }
                        }
                    }
                    catch
                    {

                    }
                }

                // When the base object is itself a PSObject, the inner wrapper's members are
                // searched instead of the outer one's.
                PSObject psobj = obj.BaseObject as PSObject ?? obj;
                if (psobj != null)
                {
                    foreach (PSPropertyInfo psInfo in psobj.Properties)
                    {
                        if (psInfo is PSNoteProperty || psInfo is PSAdaptedProperty)
                        {
                            if (string.Compare(psInfo.Name, propertyName, StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                if (psInfo.Value != null)
                                {
                                    return GetPreviewStringAdvanced(psInfo.Value);
                                }
                            }
                        }
                    }
                    return string.Empty;
                }
                return string.Empty;
            }
            catch
            {
            }
            // Reached when the outer catch swallows an exception from any of the unguarded
            // lookups.
            return string.Empty;
        }
    }
}
