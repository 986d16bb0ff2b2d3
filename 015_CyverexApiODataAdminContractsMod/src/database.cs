/*
 * Open type whose values live in DynamicProperties; GetValue returns a stored value only when it
 * is present and of type T, and otherwise defaultValue.
 */
using System.Collections.Generic;

namespace Cyverex.Api.OData.Admin.Contracts.Model
{
    public class database
    {
        public IDictionary<string, object> DynamicProperties { get; set; }

        protected T GetValue<T>(string name, T defaultValue)
        {
            if ((DynamicProperties == null || !DynamicProperties.TryGetValue(name, out var val)) || !(val is T)) return defaultValue;

            return (T)val;
        }
    }
}
