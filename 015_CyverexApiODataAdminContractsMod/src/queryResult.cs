/*
 * One query result row as an entity whose columns sit in DynamicProperties; typed getters read the
 * common columns, and contained WebActions hang under each row.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Microsoft.AspNet.OData.Builder;

namespace Cyverex.Api.OData.Admin.Contracts.Model
{
    public class queryResult : entity
    {
        [Contained]
        public ICollection<webAction> WebActions { get; set; }

        /// <summary>
        /// [IgnoreDataMember] keeps these read-only getters out of the serialized shape, so each
        /// value is sent only once, inside the bag.
        /// </summary>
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
            // The key is lowercase distinguishedName; whether DistinguishedName also matches
            // depends on the dictionary's own comparer.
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
    }
}
