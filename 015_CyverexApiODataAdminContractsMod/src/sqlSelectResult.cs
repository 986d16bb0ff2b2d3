/*
 * One row of a SQL select result, its columns held in DynamicProperties; GetValue returns
 * defaultValue if the bag is null, the column is missing or the value is not a T.
 */
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace Cyverex.Api.OData.Admin.Contracts.Model
{
    public class sqlSelectResult
    {
        public IDictionary<string, object> DynamicProperties { get; set; }

        protected T GetValue<T>(string name, T defaultValue)
        {
            if ((DynamicProperties == null || !DynamicProperties.TryGetValue(name, out var val)) || !(val is T)) return defaultValue;

            return (T)val;
        }
    }
}
