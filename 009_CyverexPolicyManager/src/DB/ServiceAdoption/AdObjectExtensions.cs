/*
 * Read and write helpers over two levels of dictionaries: an SaObjectInfo maps blob names such as
 * "Model" and "UserInfo" to JsonBlobStore blobs, and each blob maps property names to loosely
 * typed values. Absent or mistyped data does not throw; a missing blob, a missing property or a
 * value of the wrong runtime type yields null, zero or an empty nullable. The SaObjectInfo
 * overloads first find the blob by name and then apply the same type tests as the JsonBlob
 * overloads. Those tests match the exact boxed type, so stored values must already be the CLR
 * types each getter expects.
 */
namespace Cyverex.PolicyManager.DB.ServiceAdoption
{
    #region Using Directives

    using System;
    using System.Linq;

    using Newtonsoft.Json.Linq;

    using global::Cyverex.PolicyManager.Model;

    #endregion Using Directives

    internal static class AdObjectExtensions
    {
        #region Public Methods

        /// <summary>
        /// Returns the blobs whose keys are not in excludedUsage, in the dictionary's enumeration
        /// order. Array.BinarySearch finds keys reliably only when excludedUsage is sorted with
        /// StringComparer.OrdinalIgnoreCase. For example, with {"Model", "UserInfo"} a key "model"
        /// is found and skipped. A null excludedUsage makes BinarySearch throw
        /// ArgumentNullException.
        /// </summary>
        public static JsonBlobStore[] GetUsage(this SaObjectInfo obj, string[] excludedUsage)
        {
            if (obj == null)
            {
                throw new ArgumentNullException(nameof(obj));
            }

            return obj.Data.Where(a => Array.BinarySearch(excludedUsage, a.Key, StringComparer.OrdinalIgnoreCase) < 0)
                .Select(a => a.Value)
                .ToArray();
        }

        #endregion Public Methods

        #region Internal Methods

        public static JsonBlobStore GetModel(this SaObjectInfo obj)
        {
            if (obj == null)
            {
                throw new ArgumentNullException(nameof(obj));
            }

            // TryGetValue leaves the out value at its default, so an absent "Model" key returns
            // null.
            obj.Data.TryGetValue("Model", out JsonBlobStore blob);
            return blob;
        }

        public static JsonBlobStore GetUserInfo(this SaObjectInfo obj)
        {
            if (obj == null)
            {
                throw new ArgumentNullException(nameof(obj));
            }

            // Same lookup as GetModel, but under "UserInfo".
            obj.Data.TryGetValue("UserInfo", out JsonBlobStore blob);
            return blob;
        }

        /// <summary>
        /// Adds or replaces the "UserInfo" entry; a stored null is treated as a missing blob by the
        /// SaObjectInfo getters below.
        /// </summary>
        internal static void SetUserInfo(this SaObjectInfo obj, JsonBlobStore blob)
        {
            obj.Data["UserInfo"] = blob;
        }

        internal static void SetModel(this SaObjectInfo obj, JsonBlobStore blob)
        {
            obj.Data["Model"] = blob;
        }

        /// <summary>
        /// Returns null for a missing property or a stored null. Any other value uses its own
        /// ToString, so an int 42 becomes "42" and a double is formatted with the current culture.
        /// </summary>
        internal static string GetString(this JsonBlob blob, string property)
        {
            if (!blob.Data.TryGetValue(property, out object value))
            {
                return null;
            }

            if (value == null)
            {
                return null;
            }

            return value.ToString();
        }

        /// <summary>
        /// Only a boxed DateTime is returned; a string or a DateTimeOffset yields null and is not
        /// parsed.
        /// </summary>
        internal static DateTime? GetNullDateTime(this JsonBlob blob, string property)
        {
            if (!blob.Data.TryGetValue(property, out object value))
            {
                return null;
            }

            if (!(value is DateTime))
            {
                return null;
            }

            return (DateTime)value;
        }

        /// <summary>
        /// Accepts a boxed double, or a float widened to double. A value stored as int or long
        /// yields 0, the same as a missing property.
        /// </summary>
        internal static double GetDouble(this JsonBlob blob, string property)
        {
            if (!blob.Data.TryGetValue(property, out object value))
            {
                return 0;
            }

            if (value is double)
            {
                return (double)value;
            }

            if (value is float)
            {
                return (float)value;
            }

            return 0;
        }

        /// <summary>
        /// Unboxing needs the exact type, so a boxed long 5 or a double 5.0 both yield 0.
        /// </summary>
        internal static int GetInt(this JsonBlob blob, string property)
        {
            if (!blob.Data.TryGetValue(property, out object value))
            {
                return 0;
            }

            if (value is int)
            {
                return (int)value;
            }

            return 0;
        }

        internal static long GetLong(this JsonBlob blob, string property)
        {
            if (!blob.Data.TryGetValue(property, out object value))
            {
                return 0;
            }

            // A boxed int never matches the long test, so it needs its own branch to be widened.
            if (value is long)
            {
                return (long)value;
            }

            if (value is int)
            {
                return (int)value;
            }

            return 0;
        }

        /// <summary>
        /// Same tests as GetLong, but absence or a mismatch gives null, so callers can tell no
        /// value from zero.
        /// </summary>
        internal static long? GetNullLong(this JsonBlob blob, string property)
        {
            if (!blob.Data.TryGetValue(property, out object value))
            {
                return default(long?);
            }

            if (value is long)
            {
                return (long)value;
            }

            if (value is int)
            {
                return (int)value;
            }

            return default(long?);
        }

        /// <summary>
        /// A non-bool value such as the string "true" gives null.
        /// </summary>
        internal static bool? GetNullBool(this JsonBlob blob, string property)
        {
            if (!blob.Data.TryGetValue(property, out object value))
            {
                return default(bool?);
            }

            if (value is bool)
            {
                return (bool)value;
            }

            return default(bool?);
        }

        /// <summary>
        /// A value that already enumerates as T is copied into a new array. Array covariance covers
        /// only reference types, so a string[] serves GetArray&lt;object&gt; but an int[] yields
        /// null.
        /// </summary>
        internal static T[] GetArray<T>(this JsonBlob blob, string property)
        {
            if (!blob.Data.TryGetValue(property, out object value))
            {
                return null;
            }

            if (value == null)
            {
                return null;
            }

            if (value is System.Collections.Generic.IEnumerable<T>)
            {
                return ((System.Collections.Generic.IEnumerable<T>)value).ToArray();
            }

            // When T is a JsonBlob type, a sequence of Dictionary<string, object> is wrapped one
            // dictionary per new T.
            if (typeof(JsonBlob).IsAssignableFrom(typeof(T)))
            {
                if (value is System.Collections.Generic.IEnumerable<System.Collections.Generic.Dictionary<string, object>>)
                {
                    return ((System.Collections.Generic.IEnumerable<System.Collections.Generic.Dictionary<string, object>>)value).Select(a =>
                    {
                        // T needs a public parameterless constructor. The dictionary is assigned
                        // by reference, so edits through the wrapper change the stored data.
                        T item = Activator.CreateInstance<T>();
                        (item as JsonBlob).Data = a;
                        return item;
                    })
                    .ToArray();
                }
            }

            return null;
        }

        /// <summary>
        /// Parses each string with AssignedPlan.FromString, keeping order and length; a value that
        /// is not a string sequence gives null.
        /// </summary>
        internal static AssignedPlan[] GetAssignedPlanArray(this JsonBlob blob, string property)
        {
            string[] values = GetArray<string>(blob, property);
            if (values == null)
            {
                return null;
            }

            AssignedPlan[] result = new AssignedPlan[values.Length];
            for (int i = 0; i < values.Length; i++)
            {
                result[i] = AssignedPlan.FromString(values[i]);
            }

            return result;
        }

        /// <summary>
        /// Same as GetAssignedPlanArray, but using AssignedLicense.FromString.
        /// </summary>
        internal static AssignedLicense[] GetAssignedLicenseArray(this JsonBlob blob, string property)
        {
            string[] values = GetArray<string>(blob, property);
            if (values == null)
            {
                return null;
            }

            AssignedLicense[] result = new AssignedLicense[values.Length];
            for (int i = 0; i < values.Length; i++)
            {
                result[i] = AssignedLicense.FromString(values[i]);
            }

            return result;
        }

        internal static string GetString(this SaObjectInfo obj, string blobName, string property)
        {
            // A missing key and a null blob are handled alike, before the property lookup.
            if (!obj.Data.TryGetValue(blobName, out JsonBlobStore blob) || blob == null)
            {
                return null;
            }

            if (!blob.Data.TryGetValue(property, out object value))
            {
                return null;
            }

            if (value == null)
            {
                return null;
            }

            return value.ToString();
        }

        /// <summary>
        /// Finds the blob as GetString does, then applies the same three cases as GetArray on
        /// JsonBlob.
        /// </summary>
        internal static T[] GetArray<T>(this SaObjectInfo obj, string blobName, string property)
        {
            if (!obj.Data.TryGetValue(blobName, out JsonBlobStore blob) || blob == null)
            {
                return null;
            }

            if (!blob.Data.TryGetValue(property, out object value))
            {
                return null;
            }

            if (value == null)
            {
                return null;
            }

            if (value is System.Collections.Generic.IEnumerable<T>)
            {
                return ((System.Collections.Generic.IEnumerable<T>)value).ToArray();
            }

            if (typeof(JsonBlob).IsAssignableFrom(typeof(T)))
            {
                if (value is System.Collections.Generic.IEnumerable<System.Collections.Generic.Dictionary<string, object>>)
                {
                    return ((System.Collections.Generic.IEnumerable<System.Collections.Generic.Dictionary<string, object>>)value).Select(a =>
                    {
                        T item = Activator.CreateInstance<T>();
                        (item as JsonBlob).Data = a;
                        return item;
                    })
                    .ToArray();
                }
            }

            return null;
        }

        /// <summary>
        /// A missing blob, a missing property or a non-DateTime value gives null.
        /// </summary>
        internal static DateTime? GetNullDateTime(this SaObjectInfo obj, string blobName, string property)
        {
            if (!obj.Data.TryGetValue(blobName, out JsonBlobStore blob) || blob == null)
            {
                return default(DateTime?);
            }

            if (!blob.Data.TryGetValue(property, out object value))
            {
                return default(DateTime?);
            }

            if (!(value is DateTime))
            {
                return default(DateTime?);
            }

            return (DateTime)value;
        }

        /// <summary>
        /// A missing blob gives 0, like a missing property; otherwise long and int are read as in
        /// GetLong on JsonBlob.
        /// </summary>
        internal static long GetLong(this SaObjectInfo obj, string blobName, string property)
        {
            if (!obj.Data.TryGetValue(blobName, out JsonBlobStore blob) || blob == null)
            {
                return 0;
            }

            if (!blob.Data.TryGetValue(property, out object value))
            {
                return 0;
            }

            if (value is long)
            {
                return (long)value;
            }

            if (value is int)
            {
                return (int)value;
            }

            return 0;
        }

        /// <summary>
        /// Nullable counterpart of GetLong: any absence or mismatch gives null.
        /// </summary>
        internal static long? GetNullLong(this SaObjectInfo obj, string blobName, string property)
        {
            if (!obj.Data.TryGetValue(blobName, out JsonBlobStore blob) || blob == null)
            {
                return default(long?);
            }

            if (!blob.Data.TryGetValue(property, out object value))
            {
                return default(long?);
            }

            if (value is long)
            {
                return (long)value;
            }

            if (value is int)
            {
                return (int)value;
            }

            return default(long?);
        }

        /// <summary>
        /// A missing blob or property, or any value that is not a double or float, gives 0.
        /// </summary>
        internal static double GetDouble(this SaObjectInfo obj, string blobName, string property)
        {
            if (!obj.Data.TryGetValue(blobName, out JsonBlobStore blob) || blob == null)
            {
                return 0;
            }

            if (!blob.Data.TryGetValue(property, out object value))
            {
                return 0;
            }

            if (value is double)
            {
                return (double)value;
            }

            if (value is float)
            {
                return (float)value;
            }

            return 0;
        }

        /// <summary>
        /// Adds or replaces one property in the existing "UserInfo" blob. When that blob is absent
        /// or null, the call does nothing, so SetUserInfo must store a blob first.
        /// </summary>
        internal static void SetUserInfoProperty(this SaObjectInfo obj, string name, object value)
        {
            if (obj.Data.TryGetValue("UserInfo", out JsonBlobStore blob)
                && blob != null)
            {
                blob.Data[name] = value;
            }
        }

        #endregion Internal Methods
    }
}
