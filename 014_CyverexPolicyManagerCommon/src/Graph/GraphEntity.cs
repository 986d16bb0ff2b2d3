using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Cyverex.PolicyManager.Common.Graph
{
    /// <summary>
    /// Represents a generic entity model.
    /// </summary>
    public class GraphEntity
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GraphEntity"/> class.
        /// </summary>
        public GraphEntity()
        {
            // Keys ignore case, so JSON members such as "displayName" and "DisplayName" map to the
            // same entry, and GetValue looks them up the same way.
            this.Data = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Gets or sets the entity's type.
        /// </summary>
        [JsonProperty("@odata.type")]
        public string ODataType { get; set; }

        /// <summary>
        /// Gets or sets the entity's ID.
        /// </summary>
        [JsonProperty("id")]
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets the additional set of data for the entity.
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, object> Data { get; set; }

        /// <summary>
        /// Retrieves the specified value.
        /// </summary>
        /// <typeparam name="T">The type of the desired value.</typeparam>
        /// <param name="name">The name of the desired value.</param>
        /// <returns>The specified value.</returns>
        public T GetValue<T>(string name)
        {
            // Returns default(T) both when the key is missing and when the stored value is of
            // another type; JSON numbers usually arrive as long, so GetValue<int> would give 0.
            if (!this.Data.TryGetValue(name, out object value) || !(value is T))
            {
                return default(T);
            }

            // A direct cast with no conversion; the type test above ensures it cannot throw.
            return (T)value;
        }
    }
}
