/*
 * Kind of high-availability database; NotSet is zero and so the default.
 */
using System;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common {
    [Serializable]
    [DataContract]
    public enum HADatabaseType {
        [EnumMember]NotSet,
        [EnumMember]ConfigurationDb,
        [EnumMember]MHDb
    }
}
