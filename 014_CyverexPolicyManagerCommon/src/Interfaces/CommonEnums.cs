/*
 * Two serializable data-contract enumerations. UpdateGroupsSettings fixes its contract namespace
 * and name, so its wire name survives a rename of the type. ManagedForestsOptions numbers its
 * members from 0 to 4.
 */
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common.Interfaces
{
    [System.Serializable]
    [DataContract(Namespace = "http://Cyverex.PolicyManager", Name = "UpdateGroupsSettings")]
    public enum UpdateGroupsSettings
    {
        [EnumMember]
        UpdateAll,
        [EnumMember]
        UpdateOnlyMembership,
        [EnumMember]
        None,
        [EnumMember]
        UpdateNow
    }

    [System.Serializable]
    [DataContract]
    public enum ManagedForestsOptions
    {
        [EnumMember]
        NotSet = 0,
        [EnumMember]
        Disabled,//=1
        [EnumMember]
        DirectAttributesUpdate,//=2
        [EnumMember]
        ExchangeExtension,//=3
        [EnumMember]
        Generic//=4
    }
}
