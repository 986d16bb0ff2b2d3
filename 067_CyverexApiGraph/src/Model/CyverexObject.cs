/*
 * Models an object whose fixed fields are an Id key and a contained WebActions collection, while
 * all its other attributes live in DynamicProperties. Each read-only name property looks up its
 * key in that dictionary through GetValue. Each is marked IgnoreDataMember, so it is not
 * serialized alongside the dictionary.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using Microsoft.AspNet.OData.Builder;

namespace Cyverex.Api.Graph.Model
{
    public class CyverexObject
    {
        [Key]
        public String Id { get; set; }


        [Contained]
        public ICollection<WebAction> WebActions { get; set; }


        [IgnoreDataMember]
        public String ObjectId
        {
            get
            {
                // Whether this lookup matches keys regardless of case depends on the comparer of
                // the dictionary assigned to DynamicProperties.
                return GetValue("ObjectId", default(String));
            }
        }

        [IgnoreDataMember]
        public String CyverexObjId
        {
            get
            {
                return GetValue<String>("CyverexObjId", default(String));
            }
        }

        [IgnoreDataMember]
        public String DistinguishedName
        {
            get
            {
                return GetValue<String>("distinguishedName", default(String));
            }
        }

        [IgnoreDataMember]
        public String UserprincipalName
        {
            get
            {
                return GetValue<String>("UserPrincipalName", default(String));
            }
        }

        [IgnoreDataMember]
        public String DisplayName
        {
            get
            {
                return GetValue<String>("DisplayName", default(String));
            }
        }

        /// <summary>
        /// Gets or sets additional properties that are not statically known but are included in the response.
        /// </summary>
        public IDictionary<String, Object> DynamicProperties { get; set; }

        internal T GetValue<T>(String name, T defaultValue = default(T))
        {
            Object value;
            if (this.DynamicProperties == null ||
                !this.DynamicProperties.TryGetValue(name, out value) ||
                !(value is T))
            {
                // A null dictionary, a missing key, a null value or a value of another type all
                // fall back to defaultValue, e.g. GetValue<String>("DisplayName") returns null
                // when the stored value is a number.
                return defaultValue;
            }
            else
            {
                return (T)value;
            }
        }
    }
}
