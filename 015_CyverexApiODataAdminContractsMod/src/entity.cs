/*
 * Abstract base for keyed models: an Id key plus a DynamicProperties bag that subclasses read
 * through GetValue.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Xml.Serialization;

namespace Cyverex.Api.OData.Admin.Contracts.Model
{
    public abstract class entity
    {
        [Key]
        public string Id { get; set; }

        public IDictionary<string, object> DynamicProperties { get; set; }

        protected T GetValue<T>(string name, T defaultValue)
        {
            // A null bag, a missing name or a value that is not a T all give defaultValue; a
            // stored null also fails the is T test.
            if ((DynamicProperties == null || !DynamicProperties.TryGetValue(name, out var val)) || !(val is T)) return defaultValue;

            return (T)val;
        }
    }
}
