/*
 * A keyed result item whose fields live in DynamicProperties, read through typed getters and a
 * public GetValue, so callers can also read any other column.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace Cyverex.Api.OData.Admin.Contracts.Model
{
    public class resultItem
    {
        [Key]
        public string Id { get; set; }

        [IgnoreDataMember]
        public string ObjectId
        {
            get { return GetValue("ObjectId", (string)null); }
        }
        [IgnoreDataMember]
        public string CyverexObjId
        {
            get { return GetValue("CyverexObjId", (string)null); }
        }
        [IgnoreDataMember]
        public string DistinguishedName
        {
            // This key is lowercase while the other getters use capitalized keys; the lookup
            // follows the dictionary's comparer.
            get { return GetValue("distinguishedName", (string)null); }
        }
        [IgnoreDataMember]
        public string UserprincipalName
        {
            get { return GetValue("UserPrincipalName", (string)null); }
        }
        [IgnoreDataMember]
        public string DisplayName
        {
            get { return GetValue("DisplayName", (string)null); }
        }
        [IgnoreDataMember]
        public string GCManagedViewID
        {
            get { return GetValue("GCManagedViewID", (string)null); }
        }

        public IDictionary<string, object> DynamicProperties { get; set; }

        /// <summary>
        /// Returns defaultValue for a null bag, a missing key or a value that is not a T, including
        /// a stored null; e.g. a stored int 5 read as a string gives the default.
        /// </summary>
        public T GetValue<T>(string name, T defaultValue)
        {
            if ((DynamicProperties == null || !DynamicProperties.TryGetValue(name, out var val)) || !(val is T)) return defaultValue;

            return (T)val;
        }
    }
}
