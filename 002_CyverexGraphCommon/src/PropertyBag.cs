/*
 * Keeps named values in a dictionary whose keys compare case-insensitively unless another comparer
 * is given, and returns them through an indexer or typed getters.
 */
using System;
using System.Collections.Generic;

namespace Cyverex.Graph.Common
{
    public class PropertyBag
    {
        private readonly Dictionary<string, object> _properties;

        public PropertyBag()
            : this(StringComparer.OrdinalIgnoreCase)
        {
        }

        public PropertyBag(IEqualityComparer<string> comparer)
        {
            ExceptionHelper.CheckArgumentNotNull(comparer, "comparer");
            _properties = new Dictionary<string, object>(comparer);
        }

        public IEnumerable<string> Keys
        {
            get { return _properties.Keys; }
        }

        public object this[string name]
        {
            // Reading a missing key through the indexer throws KeyNotFoundException; Get<T> is the
            // lenient alternative.
            get { return _properties[name]; }
            set
            {
                // Assigning null deletes the key instead of storing null, so the bag never holds
                // null values and Keys lists only set entries.
                if (value == null)
                {
                    _properties.Remove(name);
                }
                else
                {
                    _properties[name] = value;
                }
            }
        }

        /// <summary>
        /// A missing key leaves result null, which casts to null for reference and nullable T. For
        /// a non-nullable value type, that null throws NullReferenceException. A stored value of
        /// another type, such as a boxed long read through GetInt, throws InvalidCastException.
        /// </summary>
        public T Get<T>(string name)
        {
            object result;
            _properties.TryGetValue(name, out result);
            return (T)result;
        }

        public string GetString(string name)
        {
            return Get<string>(name);
        }

        public DateTime? GetDateTime(string name)
        {
            return Get<DateTime?>(name);
        }

        public int? GetInt(string name)
        {
            return Get<int?>(name);
        }
    }
}
