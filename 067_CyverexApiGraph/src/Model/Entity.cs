using Microsoft.AspNet.OData.Builder;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Cyverex.Api.Graph.Model
{
    /// <summary>
    /// Base type for every addressable model type; Id is the key.
    /// </summary>
    public abstract class Entity
    {
        [Key]
        public String Id { get; set; }

        /// <summary>
        /// Gets or sets additional properties that are not statically known but are included in the response.
        /// </summary>
        public IDictionary<String, Object> DynamicProperties { get; set; }

        /// <summary>
        /// Returns the default when the dictionary is missing, the key is absent, or the value is
        /// not of type T.
        /// </summary>
        protected T GetValue<T>(String name, T defaultValue)
        {
            Object value;
            if (this.DynamicProperties == null ||
                !this.DynamicProperties.TryGetValue(name, out value) ||
                !(value is T))
            {
                return defaultValue;
            }
            else
            {
                return (T)value;
            }
        }
    }
}
