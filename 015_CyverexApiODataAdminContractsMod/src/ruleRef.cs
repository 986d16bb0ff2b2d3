/*
 * A reference to a rule by key Id and Name, with an open property bag read through the protected
 * GetValue, which gives defaultValue for a null bag, a missing key or a wrong type.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Xml.Serialization;

namespace Cyverex.Api.OData.Admin.Contracts.Model
{
    public class ruleRef
    {
        [Key]
        public string Id { get; set; }
        public string Name { get; set; }
        public IDictionary<string, object> DynamicProperties { get; set; }

        protected T GetValue<T>(string name, T defaultValue)
        {
            if ((DynamicProperties == null || !DynamicProperties.TryGetValue(name, out var val)) || !(val is T)) return defaultValue;

            return (T)val;
        }
    }
}
